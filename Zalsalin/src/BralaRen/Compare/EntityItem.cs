/*
 * Holds a name string and a value string, which both start empty rather than null; the setters
 * store any value, null included.
 */
namespace BralaRen.Compare
{
    public class EntityItem
    {
        public string EntityName
        {
            get { return entityName; }
            set { entityName = value; }
        }

        public string EntityValue
        {
            get { return entityValue; }
            set { entityValue = value; }
        }

        private string entityName = "";
        private string entityValue = "";
    }


}
