/*
 * Holds one persisted field's settings as read from its attribute: database column name, reflected
 * member, validation pattern and length limit, and read and write access levels.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Dorvara.Utilities.Database
{
    public class Field
    {
        /// <summary>
        /// The descriptor overwrites these from the attribute, except Pattern, which stays null
        /// when no pattern is given; AllowXml is not set here, so it starts false.
        /// </summary>
        public Field() {
            this.IsRequired = false;
            this.Pattern = null;
            this.PatternErrorMessage = null;
            this.ReadAccessLevel = AccessLevel.Public;
            this.WriteAccessLevel = AccessLevel.Private;
            this.WriteCondition = WriteCondition.Always;
            this.MaximumLength = 512;
            this.InheritAccessLevel = false;
        }

        public string NameInDatabase { get; set; }
        public string Name { get; set; }
        public FieldInfo FieldInfo { get; set; }
        public bool IsRequired { get; set; }
        public Regex Pattern { get; set; }
        public string PatternErrorMessage { get; set; }
        public AccessLevel ReadAccessLevel { get; set; }
        public AccessLevel WriteAccessLevel { get; set; }
        public WriteCondition WriteCondition { get; set; }
        public int MaximumLength { get; set; }
        public bool InheritAccessLevel { get; set; }
        public bool AllowXml { get; set; }
    }
}
