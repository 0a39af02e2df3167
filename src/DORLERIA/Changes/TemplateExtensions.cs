namespace DORLERIA.Changes
{
    public static class TemplateExtensions
    {
        /// <summary>
        /// indicates when a given <see cref="Template"/> represents an item that is user visible.
        /// </summary>
        /// <param name="template">the template to examine.</param>
        /// <returns>true if the template is a (singular) user visble element; otherwise <b>false</b>.</returns>
        public static bool IsUserVisible(this Template template)
        {
            switch(template)
            {
                case Template.root: return true;
                case Template.file: return true;
                case Template.attribute: return true;
                case Template.directory: return true;
            }
            return false;
        }

        public static bool IsContainer(this Template template)
        {
            switch(template)
            {
                // Files count as containers, since a file can hold attributes; attributes
                // themselves cannot hold children.
                case Template.root: return true;
                case Template.file: return true;
                case Template.directory: return true;
            }
            return false;
        }

        public static bool CanHaveContent(this Template template)
        {
            // Only files and attributes carry content; directories and roots do not.
            switch(template)
            {
                case Template.file: return true;
                case Template.attribute: return true;
            }
            return false;
        }
    }
}
