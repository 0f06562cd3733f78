/*
 * Holds two execution flags, both of which Init resets to false.
 */
namespace MiscData
{
    public struct ExecParams
    {
        public bool SupprIO;
        public bool lib_mode;

        public void Init()
        {
            SupprIO = false;
            lib_mode = false;
        }
    }
}
