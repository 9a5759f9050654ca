/*
 * Plain data holder for one UI feature inside an App's Features list, carrying an id, name,
 * description and Parent string; it is filled when the registry JSON is parsed.
 */
namespace Dalsalix.Zalvalor.Infrastructure
{
    public class UIFeature
    {
        private string _id;
        private string _name;
        private string _desc;
        private string _parent;

        public string Id
        {
            get { return _id; }
            set { _id = value; }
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

        public string Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
    }
}
