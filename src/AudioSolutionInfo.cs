namespace ZalteNo
{
    /// <summary>
    /// An audio solution and the value sent to the printer for it.
    /// </summary>
    public class AudioSolutionInfo
    {
        public AudioSolutionInfo(string name, uint value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Untranslated message id; translated where it is shown.
        /// </summary>
        public string Name { get; }
        public uint Value { get; }
    }
}
