/*
 * Pairs a format name with description and category resource ids, resolving both to localized text
 * whenever they are read.
 */
namespace JsonContexts
{
    internal sealed record FormatInfo
    {
        private readonly string _name;
        private readonly int _descriptionResourceId;
        private readonly int _categoryResourceId;

        public FormatInfo(string name, int descriptionResourceId, int categoryResourceId)
        {
            _name = name;
            _descriptionResourceId = descriptionResourceId;
            _categoryResourceId = categoryResourceId;
        }

        public string Name
        {
            get { return _name; }
        }

        public int DescriptionResourceId
        {
            get { return _descriptionResourceId; }
        }

        public int CategoryResourceId
        {
            get { return _categoryResourceId; }
        }

        /// <summary>
        /// Nothing is cached: each read calls Localizer.Service with the stored id, so only the id
        /// is kept.
        /// </summary>
        public string Description
        {
            get
            {
                return Localizer.Service.Get(
                    DescriptionResourceId
                );
            }
        }

        /// <summary>
        /// Resolved the same way as Description, from the category resource id.
        /// </summary>
        public string Category
        {
            get
            {
                return Localizer.Service.Get(
                    CategoryResourceId
                );
            }
        }
    }
}
