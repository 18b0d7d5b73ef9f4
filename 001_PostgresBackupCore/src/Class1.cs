/*
 * Declares an empty public class in this namespace, with no members or behavior.
 */
namespace PostgresBackup.Core;

public class Class1
{
}
