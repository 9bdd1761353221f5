namespace Expand.Net
{
    /// <summary>
    /// Types of http headers fileds.
    /// </summary>
    public class HeaderField
    {
        /// <summary>
        /// Creates header field with chosed filed name and type.
        /// </summary>
        /// <param name="name">Name of header field.</param>
        /// <param name="index">Type of header fields.</param>
        public HeaderField(string name, int index)
        {
            // Name and index are fixed here and have no setters; nothing checks the index range or
            // duplicate names.
            this.name = name;
            this.index = index;
        }
        /// <summary>
        /// Name of current type header field. 
        /// </summary>
        public string Name
        {
            get { return name; }
        }
        /// <summary>
        /// Type of current header field. 
        /// </summary>
        public int Index
        {
            get { return index; }
        }

        private string name;
        private int index;
    }
}
