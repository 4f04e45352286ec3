using System;

namespace Dorvara.Utilities.Database
{
    /// <summary>
    /// Marks a member of PersistentInformation that is not stored in the database.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class ShadowAttribute : Attribute
    {
    }

    /// <summary>
    /// Makes a field, property or state array method reachable by name through SetValue,
    /// GetValue and Param; Name replaces the member's own name.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method )]
    public sealed class DataAccessAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Marks a field stored in a column of the class's table.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field )]
    public sealed class PersistentAttribute : Attribute
    {
        public AccessLevel levelRead = AccessLevel.Public;
        public AccessLevel levelWrite = AccessLevel.Private;
        public string pattern;
        public string patternErrorMessage;
        public bool required;
        public WriteCondition writeCondition = WriteCondition.Always;
        public int maxLength = 512;
        public bool inheritAccessLevel;
        public bool allowXml;
    }

    /// <summary>
    /// Describes the table of a persistent class; a derived class has isBase false and shares
    /// the id of its base table's row.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class PersistentClassAttribute : Attribute
    {
        public string name;
        public string nameShort;
        public string tableName;
        public bool hasId = true;
        public bool isBase = true;
        public string primaryKeys = "id";
    }

    /// <summary>
    /// Marks a DateTime property that tells when the named objects were last changed.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class ChangeTrackerAttribute : Attribute
    {
        public ChangeTrackerAttribute( params string[] objectNames )
        {
            this.objectNames = objectNames;
        }

        public string[] objectNames;
    }
}
