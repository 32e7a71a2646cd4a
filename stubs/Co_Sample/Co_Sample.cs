// Stand-in for a customer's cooperation plug-in. Copy Co_Sample.dll into the folder the program
// starts from: the program then hands it every command and response. It keeps the last command
// and checks each response's status word: 9000 and 61xx pass, anything else is refused.
using System;
using Cooperation1;

namespace Cooperation
{
    public class Co_Sample : ICooperation1
    {
        // The data types of CooperationManager
        private const int DT_APDU_COMM = 1;

        private string m_command = "";
        private string m_message = "";

        public bool ProcessData(byte[] src, int sOff, int sLen, int sType)
        {
            // A negative length is a line that is no APDU.
            string data = (sLen > 0) ? BitConverter.ToString(src, sOff, sLen).Replace("-", "") : "";
            if (sType == DT_APDU_COMM)
            {
                m_command = data;
                m_message = "";
                return true;
            }
            string status = (data.Length >= 4) ? data.Substring(data.Length - 4) : data;
            bool isPassed = (status == "9000") || status.StartsWith("61");
            m_message = "Co_Sample: " + m_command + " answered " + status + (isPassed ? ", passed" : ", refused");
            return isPassed;
        }

        public string GetShowMsg()
        {
            return m_message;
        }
    }
}
