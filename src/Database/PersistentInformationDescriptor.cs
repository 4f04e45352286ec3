/*
 * Builds lookup tables by reflecting over one type's own public instance fields, methods and
 * properties, describing how that type maps to a database table. Persistent fields become Field
 * entries, sorted by exact type into plain, custom-parameter or multi-culture dictionaries.
 * Data-access fields and properties are kept as raw reflected members. Data-access methods must
 * match a fixed search signature and become state arrays. Persistent and data-access members also
 * share AllParameters under one key each, so a key used twice throws from Dictionary.Add. A
 * class-level attribute then sets names, table name, id flags and primary keys; anything it leaves
 * null falls back to a value derived from the type name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace Dorvara.Utilities.Database
{
    public class PersistentInformationDescriptor
    {
        public PersistentInformationDescriptor(Type type) {
            this.PrimaryKeys = new string[1] { "id" };
            this.type = type;

            // DeclaredOnly keeps members inherited from a base class out of every table built
            // here.
            FieldInfo[] fields = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
            MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
            Fields = new Dictionary<string, Field>();
            AllParameters = new Dictionary<string, Parameter>();
            StateArrays = new Dictionary<string, MethodInfo>();
            CustParams = new Dictionary<string, Field>();
            MLParams = new Dictionary<string, Field>();
            ChangeTrackers = new Dictionary<string, PropertyInfo>();

            foreach (FieldInfo fieldInfo in fields) {
                Type fieldType = fieldInfo.FieldType;
                DataAccessAttribute[] dataAccess = (DataAccessAttribute[])fieldInfo.GetCustomAttributes(typeof(DataAccessAttribute), false);
                PersistentAttribute[] persistent = (PersistentAttribute[])fieldInfo.GetCustomAttributes(typeof(PersistentAttribute), false);
                // The persistent attribute takes precedence: a field carrying both it and a
                // data-access attribute becomes only a Field. Only the first attribute instance is
                // read.
                if (persistent.Any()) {
                    PersistentAttribute firstItem = persistent.First();
                    Field field = new Field();
                    field.FieldInfo = fieldInfo;
                    field.ReadAccessLevel = firstItem.levelRead;
                    field.WriteAccessLevel = firstItem.levelWrite;
                    // The regex is built once, case-insensitive and compiled, and reused for every
                    // validation.
                    if (persistent[0].pattern != null)
                        field.Pattern = new Regex(firstItem.pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    field.PatternErrorMessage = firstItem.patternErrorMessage;
                    field.IsRequired = firstItem.required;
                    field.WriteCondition = firstItem.writeCondition;
                    field.MaximumLength = firstItem.maxLength;
                    field.InheritAccessLevel = firstItem.inheritAccessLevel;
                    field.AllowXml = firstItem.allowXml;
                    // References to other persistent types are stored as an id column: a field
                    // named owner maps to idOwner, with the first letter capitalised.
                    if (fieldType.IsSubclassOf(typeof(PersistentInformation)))
                        field.NameInDatabase = "id" + fieldInfo.Name[0].ToString().ToUpper() + fieldInfo.Name.Remove(0, 1);
                    else {
                        field.NameInDatabase = fieldInfo.Name;
                        // This override comes after the attribute's write level is copied, so
                        // dateCreate always ends up with System write access.
                        if (field.NameInDatabase == "dateCreate")
                            field.WriteAccessLevel = AccessLevel.System;
                    }
                    field.Name = fieldInfo.Name;
                    // Matching uses the exact declared type, so a subclass of either parameter
                    // type lands in Fields.
                    if (fieldType == typeof(CustomParameters))
                        CustParams.Add(fieldInfo.Name, field);
                    else if (fieldType == typeof(MultiCultureParameter))
                        MLParams.Add(fieldInfo.Name, field);
                    else
                        Fields.Add(fieldInfo.Name, field);
                    Parameter param = new Parameter();
                    param.Type = ParameterType.Field;
                    param.Value = field;
                    AllParameters.Add(fieldInfo.Name, param);
                }
                else if (dataAccess.Length > 0) {
                    // A field with only a data-access attribute is exposed as the raw FieldInfo,
                    // with no validation or access settings. Its key is the attribute's Name when
                    // set, otherwise the field name.
                    Parameter param = new Parameter();
                    param.Type = ParameterType.ShallowField;
                    param.Value = fieldInfo;
                    AllParameters.Add(dataAccess[0].Name != null ? dataAccess[0].Name : fieldInfo.Name, param);
                }
            }

            foreach (MethodInfo methodInfo in methods) {
                DataAccessAttribute[] dataAccess = (DataAccessAttribute[])methodInfo.GetCustomAttributes(typeof(DataAccessAttribute), false);
                // Any marked method must return SearchResult and take exactly (SearchContext,
                // string[]). Any other signature stops construction with an exception naming the
                // method.
                if (dataAccess.Length > 0) {
                    ParameterInfo[] arguments = methodInfo.GetParameters();
                    if ((methodInfo.ReturnType != typeof(SearchResult)) ||
                        (arguments.Length != 2) ||
                        (arguments[0].ParameterType != typeof(SearchContext)) ||
                        (arguments[1].ParameterType != typeof(string[])))
                        throw (new ApplicationException("Invalid state array declaration for " + methodInfo.Name));
                    string name = null;
                    if (dataAccess[0].Name != null)
                        name = dataAccess[0].Name;
                    else
                        name = methodInfo.Name;
                    // A repeated key throws from Dictionary.Add.
                    StateArrays.Add(name, methodInfo);
                }
            }

            foreach (PropertyInfo propertyInfo in properties) {
                DataAccessAttribute[] dataAccess = (DataAccessAttribute[])propertyInfo.GetCustomAttributes(typeof(DataAccessAttribute), false);
                ChangeTrackerAttribute[] changeTracker = (ChangeTrackerAttribute[])propertyInfo.GetCustomAttributes(typeof(ChangeTrackerAttribute), false);
                // A change-tracker attribute is considered only when the property has no
                // data-access attribute.
                if (dataAccess.Length > 0) {
                    Parameter param = new Parameter();
                    param.Type = ParameterType.Property;
                    param.Value = propertyInfo;
                    AllParameters.Add(dataAccess[0].Name != null ? dataAccess[0].Name : propertyInfo.Name, param);
                }
                else if (changeTracker.Length > 0) {
                    // One property can be registered under several object names, each mapping back
                    // to it; a name that is already present throws.
                    foreach (string name in changeTracker[0].objectNames) {
                        ChangeTrackers.Add(name, propertyInfo);
                    }
                }
            }
            // load informations about the user class
            PersistentClassAttribute[] persistentClasses = (PersistentClassAttribute[])type.GetCustomAttributes(typeof(PersistentClassAttribute), false);
            // Without a class attribute, the null names and true flags stay, and the primary key
            // stays id.
            if (persistentClasses.Any()) {
                PersistentClassAttribute persiClass = persistentClasses.First();
                name = persiClass.name;
                nameShort = persiClass.nameShort;
                tableName = persiClass.tableName;
                hasId = persiClass.hasId;
                isBase = persiClass.isBase;
                // The split does no trimming: "id,lang" gives the keys id and lang, while "id,
                // lang" gives a second key with a leading space.
                this.PrimaryKeys = persiClass.primaryKeys.Split(',');
            }
        }
        private Type type;
        private string name;
        private string nameShort;
        private string tableName;
        /// <summary>
        /// Both flags default to true and change only through the class attribute.
        /// </summary>
        private bool isBase = true;
        private bool hasId = true;

        public  bool IsBase {
            get {
                return (isBase);
            }
        }
        public virtual bool HasId {
            get {
                return (hasId);
            }
        }

        public string Name {
            get {
                // A null name falls back to the type name without its namespace.
                return (name != null) ? name : type.Name;
            }
        }

        public string NameShort {
            get {
                return (nameShort != null) ? nameShort : type.Name;
            }
        }

        public string DatabaseTableName {
            get {
                // The default table name is the type name plus s, so a type named Article maps to
                // Articles.
                return (tableName != null) ? tableName : type.Name + "s";
            }
        }

        public Dictionary<string, Field> Fields { get; private set; }
        public Dictionary<string, Parameter> AllParameters { get; private set; }
        public Dictionary<string, MethodInfo> StateArrays { get; private set; }
        public Dictionary<string, Field> CustParams { get; private set; }
        public Dictionary<string, Field> MLParams { get; private set; }
        public Dictionary<string, PropertyInfo> ChangeTrackers { get; private set; }

        public string[] PrimaryKeys { get; private set; }
    }
}
