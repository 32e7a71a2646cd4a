namespace TransPortMethod
{
    // Message types that Communication hands to MySocket.SocketMethodInvoke (CommMacro's MMIT_ codes).
    enum MyMethodItemType
    {
        CLA_METHOD_RECIVE_DATA = 1,
        CLA_METHOD_SEND_DATA = 2,
        CLA_METHOD_CLEAR_SOCKET_BUF = 4,
        CLA_METHOD_CLOSE_SOCKET = 5
    }
}
