namespace ZalteNo
{
    /// <summary>
    /// A cloud server the printer can be pointed at.
    /// </summary>
    public class ServerInfo
    {
        public ServerInfo(string name, string host, int port)
        {
            Name = name;
            Host = host;
            Port = port;
        }

        /// <summary>
        /// Untranslated message id; translated where it is shown.
        /// </summary>
        public string Name { get; }
        public string Host { get; }
        public int Port { get; }
    }
}
