/*
 * Holds one script's path, sequence number, single-script flag and log path, with result codes and
 * a shared counter.
 */
namespace FileAnalysis
{
    class ScriptNode
    {
        public const int RESULT_OK = 0;
        public const int RESULT_ERROR = -1;
        public const int RESULT_NOT_RUN = -2;

        public static int s_curSeqNum = 0;
        public string m_path;
        public int m_seqNum;
        public bool m_isSingleScript;
        public string m_logPath;
    }
}
