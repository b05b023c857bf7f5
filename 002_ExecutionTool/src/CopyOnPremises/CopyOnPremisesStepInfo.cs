/*
 * Holds the file path of an on-premises copy step, fixed at construction.
 */
using ExecutionTool.CopyDatabase;
using ExecutionTool.Profile;

namespace ExecutionTool.CopyOnPremises
{
    public class CopyOnPremisesStepInfo
    {
        public CopyOnPremisesStepInfo(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }
    }
}
