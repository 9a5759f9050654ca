/*
 * Plain data holder for one registered application, with its identity, type, display name,
 * description and UI features; AppFeatureCache fills it from the registry JSON by matching
 * property names.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class App
    {
        private string _id;
        private string _type;
        private string _name;
        private string _desc;
        /// <summary>
        /// Stays null until something assigns it, and nothing here creates an empty list.
        /// </summary>
        private IEnumerable<UIFeature> _features; 

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Desc
        {
            get { return _desc; }
            set { _desc = value; }
        }

        public IEnumerable<UIFeature> Features
        {
            get { return _features; }
            set { _features = value; }
        }
    }
}
