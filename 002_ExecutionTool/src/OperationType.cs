/*
 * Defines numbered operation kinds; Unspecified is zero, the default value of an uninitialized
 * OperationType.
 */
namespace ExecutionTool
{
    /// <summary>
    /// OperationType.
    /// </summary>
    public enum OperationType
    {
        Unspecified = 0,

        Backup = 1,

        Restore = 2,

        TestConnectionOnly = 3,

        Help = 4
    }
}
