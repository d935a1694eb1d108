/*
 * Holds two shared mutable statics, which start at false and zero.
 */
namespace Module
{
    public static class ScriptInfos
    {
        public static bool TU = false;
        public static int TU_ERRORCODE = 0;
    }
}
