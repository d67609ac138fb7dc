namespace WelteTo
{
    // One font face advertised by a CDR.
    public sealed class CdrFace
    {
        /// <summary>
        /// These are plain fields with no validation; unset strings stay null.
        /// </summary>
        public string Name;
        public string Family;
        public string Style;
        public int Weight;
        public bool Italic;
        // CorelDRAW style ordinal of this face; -1 when unknown.
        public int CdrStyle = -1;
    }
}
