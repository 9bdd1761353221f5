namespace Expand.Net
{
    /// <summary>
    /// A header field: its name and the index of the line it starts on.
    /// </summary>
    public class HeaderField
    {
        /// <summary>
        /// Creates a header field with the given name and line index.
        /// </summary>
        /// <param name="name">Name of header field.</param>
        /// <param name="index">Index of the line the field starts on.</param>
        public HeaderField(string name, int index)
        {
            // Name and index are fixed here and have no setters; nothing checks the index range or
            // duplicate names.
            this.name = name;
            this.index = index;
        }
        /// <summary>
        /// Name of the header field.
        /// </summary>
        public string Name
        {
            get { return name; }
        }
        /// <summary>
        /// Index of the line the header field starts on.
        /// </summary>
        public int Index
        {
            get { return index; }
        }

        private string name;
        private int index;
    }
}
