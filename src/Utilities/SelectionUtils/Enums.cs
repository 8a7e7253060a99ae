namespace LanriLor.Utilities.SelectionUtils
{
    public class Enums
    {
        /// <summary>
        /// Chooses where user text is looked for when matching blocks by key.
        /// </summary>
        public enum SearchScope
        {
            /// <summary>
            /// Search userText on instance object.
            /// </summary>
            InstanceOnly,
            /// <summary>
            /// Search userText on instanceDefine member objects.
            /// </summary>
            DefinitionMembersOnly,
            /// <summary>
            /// Search all both means.
            /// </summary>
            Both
        }
    }
}
