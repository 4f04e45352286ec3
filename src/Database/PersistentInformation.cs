/*
 * Stores objects in SQL Server with one table per level of their class hierarchy, using a
 * descriptor that is built once per concrete type and cached. Create inserts one row per level,
 * base level first, and the base insert's identity becomes the id that derived rows reuse. Delete
 * removes rows in the opposite order. Validate(IEnumerable) loads columns into fields, while
 * Validate(bool, ...) only checks formats, and DataOut writes updates. CustomParameters and
 * MultiCultureParameter fields live in XML columns and are addressed per parameter name and
 * culture through ParamSpecifier. The instance's accessLevel decides which fields may be read or
 * written; reads raise it, Create sets it, Delete lowers it, and PushLevel swaps it for a scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace Dorvara.Utilities.Database
{
    /// <summary>
    /// This class is the universal way to access the database.
    /// 
    /// If your table has primary key then
    /// By default the PersistentInformation object
    /// reads an object from the database by it's primary key,
    /// therefore for this to work, all other classes must be listed in the data descriptor as a "Shadow"
    /// parameter which means that PersistentInformation doesn't insert these values into an sql query, and no other
    /// keys can be declared in a valid descriptor.
    /// </summary>
    [Serializable]
    [CLSCompliant( false )]
    public abstract class PersistentInformation
    {
        /// <summary>
        /// Shared by every caller; readonly fixes only the reference, so all users see the same
        /// SearchContext object, built with "*" and an upper bound of Int32.MaxValue.
        /// </summary>
        public readonly static SearchContext searchAll = new SearchContext( "*", null, 1, Int32.MaxValue, 1, null, (CultureInfo)null );

        /// <summary>
        /// One value slot for an XML-backed column: the Field, the container holding its values,
        /// and the ParamSpecifier naming field, parameter and culture. Only one of CustomParameters
        /// and MultiCultureParameter is filled, and FillParameters, FillFromRow and DataOutCommand
        /// choose their branch by which one is set.
        /// </summary>
        private class ParameterInstance
        {
            public Field Field { get; set; }
            public MultiCultureParameter MultiCultureParameter { get; set; }
            public CustomParameters CustomParameters { get; set; }
            public ParamSpecifier ParameterSpecifier { get; set; }
        }

        /// <summary>
        /// Swaps an object's access level for the span of a using block: the constructor installs
        /// the new level, and Dispose puts back the level seen at construction. Nested instances
        /// must be disposed in reverse order, because each one restores only the value it saved.
        /// </summary>
        public class PushLevel : IDisposable
        {
            PersistentInformation obj_;
            Dorvara.Utilities.Database.AccessLevel oldLevel_;
            Dorvara.Utilities.Database.AccessLevel newLevel_;

            /// <summary>
            /// Push runs here, so the new level takes effect as soon as the object is constructed.
            /// </summary>
            public PushLevel( PersistentInformation obj, AccessLevel newLevel )
            {
                obj_ = obj;
                newLevel_ = newLevel;

                Push();
            }

            #region IDisposable Members

            /// <summary>
            /// Explicit interface implementation, so it is reachable only through IDisposable, as a
            /// using statement calls it.
            /// </summary>
            void IDisposable.Dispose()
            {
                Pop();
            }

            #endregion

            void Push()
            {
                // The saved value comes from the virtual AccessLevel property, so whatever an
                // override returns is what Pop later writes into the field.
                oldLevel_ = obj_.AccessLevel;

                obj_.accessLevel = newLevel_;
            }

            void Pop()
            {
                obj_.accessLevel = oldLevel_;

                // Drops the reference to the object once its level has been restored.
                obj_ = null;
            }
        }

        /// <summary>
        /// Maps each concrete runtime type to its reflected descriptor and is shared by all
        /// instances. Every access goes through GetTypeDescriptor, which holds the lock.
        /// </summary>
        private readonly static Dictionary<Type, PersistentInformationDescriptor> typeDescriptors =
            new Dictionary<Type, PersistentInformationDescriptor>();

        /// <summary>
        /// Builds a descriptor the first time a type is seen and returns the cached one afterwards.
        /// Construction runs inside the lock, so concurrent first uses of one type wait for the
        /// single build.
        /// </summary>
        private static PersistentInformationDescriptor GetTypeDescriptor( Type type )
        {
            lock ( typeDescriptors )
            {
                // The check and the Add happen under one lock, so two threads cannot both add the
                // same type, which Dictionary.Add would reject with ArgumentException.
                if ( !typeDescriptors.ContainsKey( type ) )
                {
                    typeDescriptors.Add( type, new PersistentInformationDescriptor( type ) );
                }

                return typeDescriptors[type];
            }
        }

        // the owner determines the homeLevel of the object safeguarding
        // any unwanted modifications or data reads
        protected readonly PersistentInformation ownerObject;

        #region constructors
        /// <summary>
        /// Creates a blank object
        /// </summary>
        public PersistentInformation()
        {
        }

        /// <summary>
        /// Chains to the owner constructor, then assigns the field directly, which bypasses the
        /// one-time check in the Id setter.
        /// </summary>
        public PersistentInformation( int id, PersistentInformation owner )
            : this( owner )
        {
            this.id = id;
        }

        /// <summary>
        /// Constructs a blank database object
        /// </summary>
        public PersistentInformation( PersistentInformation owner )
        {
            // Readonly after construction. RequireOwner throws AccessException when it is null.
            ownerObject = owner;
        }

        #endregion

        #region accessors
        [Shadow]
        public virtual int Id
        {
            get { return id; }
            // The setter works once per empty object. For example, a new object (-1) takes 5, and
            // a later attempt to set 6 throws "Object is already set to an instance (5)". Delete
            // puts the field back to -1, which makes the setter usable again.
            set
            {
                if ( id != -1 )
                {
                    throw
                        new ApplicationException( "Object is already set to an instance (" + Id + "), cannot set another id" );
                }

                id = value;
            }
        }

        /// <summary>
        /// Read-only from outside. The level changes only through PushLevel, Create, Delete, the
        /// Validate read path, MarkUpdated and the static factory helpers, which all write the
        /// protected field.
        /// </summary>
        [Shadow]
        public virtual AccessLevel AccessLevel { get { return accessLevel; } }

        // the access to this specific instance
        protected AccessLevel accessLevel = AccessLevel.Private;

        /// <summary>
        /// -1 is the sentinel for "no row yet", tested by IsEmpty, the Id setter, DataOut and the
        /// Validate read path.
        /// </summary>
        [Shadow]
        protected int id = -1;

        #endregion

        #region convenience functions
        /// <summary>
        /// True only while no id has been assigned or after Delete has reset it.
        /// </summary>
        public bool IsEmpty()
        {
            return id == -1;
        }

        /// <summary>
        /// The default of false means Create never throws ObjectExistsException unless a subclass
        /// overrides this.
        /// </summary>
        public virtual bool Exists()
        {
            // should throw exception, optionally it will ARBITRARILY return false
            return false;
        }

        // this assumes that the level has been properly determined by the parent
        public void RequiredLevel( AccessLevel req )
        {
            // Compares the underlying numeric values of AccessLevel, so it relies on the enum
            // being ordered from least to most access.
            if ( AccessLevel < req )
            {
                throw new AccessException( "Object requires at least " + req + " access. Your access is " + AccessLevel );
            }
        }

        /// <summary>
        /// Throws when the object was built without an owner.
        /// </summary>
        protected void RequireOwner()
        {
            if ( ownerObject == null )
            {
                throw new AccessException( "Owner wasn't specified" );
            }
        }

        #endregion

        #region database operations

        /// <summary>
        /// Base-first order: the most-derived type ends up last. Create, Validate, DataOut and the
        /// name lookups use this order, so when two levels declare the same name, the level nearest
        /// the base wins.
        /// </summary>
        private List<Type> GetTypeHierarchyList()
        {
            List<Type> typeHierarchyList = GetTypeHierarchyListReverse();

            typeHierarchyList.Reverse();

            return typeHierarchyList;
        }

        /// <summary>
        /// Most-derived-first order, used by Delete so that derived rows are removed before the
        /// base row.
        /// </summary>
        private List<Type> GetTypeHierarchyListReverse()
        {
            // save 'Reverse' because it's more efficient to insert at beginning of list
            List<Type> typeHierarchyList = new List<Type>();

            // Climbs from the runtime type and stops before PersistentInformation itself, so that
            // class never gets a descriptor or a table. The class is abstract, so every runtime
            // type reaches it.
            for ( Type typeCur = GetType(); typeCur != typeof( PersistentInformation ); typeCur = typeCur.BaseType )
            {
                typeHierarchyList.Add( typeCur );
            }

            return typeHierarchyList;
        }

        /// <summary>
        /// Steps run in this order: format validation of every field on every level, then the
        /// Exists check, then one insert per level in the caller's transaction. A failing level
        /// throws CreateFailException, and the rows already inserted stay in the transaction for
        /// the caller to commit or roll back.
        /// </summary>
        public virtual void Create( Transaction transaction )
        {
            // when we have custom field we need to validate an object.. another reason to swtich create and validate
            Validate();

            // Only a subclass override of Exists can make this throw.
            if ( Exists() )
            {
                throw new ObjectExistsException();
            }

            // Base-first, so the base insert sets id before the derived levels write it into their
            // own id column.
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                Create( GetTypeDescriptor( typeCur ), transaction );
            }
        }

        protected void Create( PersistentInformationDescriptor descriptor, Transaction transaction )
        {
            // The command is generated without a connection and then attached to the caller's
            // connection and transaction.
            SqlCommand dbCommand = GenerateCreateCommand( descriptor );
            dbCommand.Connection = transaction.SqlConnection;
            dbCommand.Transaction = transaction.SqlTransaction;

            SqlDataReader dbReader;
            // Only the base level returns a result set (the new identity), so only it runs as a
            // reader; the other levels just execute.
            if ( descriptor.IsBase )
            {
                dbReader = null;

                try
                {
                    dbReader = dbCommand.ExecuteReader();
                }
                catch ( SqlException e )
                {
                    throw new CreateFailException( e.Message + "\ncmd: " + dbCommand.CommandText );
                }

                // Keeps the last newID value read. The generated batch selects exactly one row.
                while ( dbReader.Read() )
                {
                    id = Convert.ToInt32( dbReader["newID"] );
                }

                // The reader is closed before the next level's command runs on the same
                // connection, since a SqlConnection allows only one open reader unless multiple
                // active result sets are enabled.
                dbReader.Close();

                // If no row came back, id is still -1 and the insert counts as failed.
                if ( id == -1 )
                {
                    throw new CreateFailException();
                }
            }
            else
            {
                try
                {
                    dbCommand.ExecuteNonQuery();
                }
                catch ( SqlException e )
                {
                    throw new CreateFailException( e.Message + "\ncmd: " + dbCommand.CommandText );
                }
            }

            // The creator of a row gets Private access to it.
            accessLevel = AccessLevel.Private;
        }

        /// <summary>
        /// Builds an INSERT for one level. First it collects a ParameterInstance for every
        /// parameter and culture already held in the object's XML-backed fields. Then it writes the
        /// column list and the matching VALUES list, and finally FillParameters binds the plain
        /// field values and one extra parameter per collected instance.
        /// </summary>
        protected SqlCommand GenerateCreateCommand( PersistentInformationDescriptor descriptor )
        {
            List<ParameterInstance> listParameterInstances = new List<ParameterInstance>();

            // Each CustomParameters field yields one slot per (parameter name, culture) pair it
            // currently holds. Null containers and containers with no Parameters dictionary
            // contribute nothing.
            foreach ( Field fieldCur in descriptor.CustParams.Values )
            {
                CustomParameters custParams = (CustomParameters)fieldCur.FieldInfo.GetValue( this );

                if ( custParams == null || custParams.Parameters == null )
                {
                    continue;
                }

                foreach ( string strCur in custParams.Parameters.Keys )
                {
                    MultiCultureParameter currentParameter = custParams.Parameters[strCur];
                    if ( currentParameter == null || currentParameter.Values == null ) continue; // or throw error, or handle null value object

                    // Example: a field with parameter "title" holding values for two cultures
                    // produces two slots, each with a ParamSpecifier(fieldName, "title", culture).
                    foreach ( CultureInfo culture in currentParameter.Values.Keys )
                    {
                        ParameterInstance paramInstance = new ParameterInstance();
                        paramInstance.Field = fieldCur;
                        paramInstance.CustomParameters = custParams;
                        paramInstance.ParameterSpecifier = new ParamSpecifier( fieldCur.NameInDatabase, strCur, culture );
                        listParameterInstances.Add( paramInstance );
                    }
                }
            }

            // MultiCultureParameter fields yield one slot per culture, with a null parameter name.
            foreach ( Field fieldCur in descriptor.MLParams.Values )
            {
                MultiCultureParameter mlParamCur = (MultiCultureParameter)fieldCur.FieldInfo.GetValue( this );

                if ( mlParamCur == null )
                {
                    continue;
                }

                foreach ( CultureInfo culture in mlParamCur.Values.Keys )
                {
                    ParameterInstance paramInstance = new ParameterInstance();
                    paramInstance.Field = fieldCur;
                    paramInstance.MultiCultureParameter = mlParamCur;
                    paramInstance.ParameterSpecifier = new ParamSpecifier( fieldCur.NameInDatabase, null, culture );
                    listParameterInstances.Add( paramInstance );
                }
            }

            // SET NOCOUNT ON suppresses the row-count messages, so the base level's reader sees
            // the SELECT SCOPE_IDENTITY() set as its result.
            StringBuilder commandText = new StringBuilder( "SET NOCOUNT ON; INSERT INTO " );
            commandText.Append( descriptor.DatabaseTableName );

            // A column list is needed when any column is writable or when a derived level must
            // copy the base id. Otherwise the statement becomes INSERT INTO table DEFAULT VALUES,
            // because SQL Server rejects an empty column list.
            bool useValues = ( !descriptor.IsBase && descriptor.HasId )
                || descriptor.Fields.Values.Any( value => value.WriteCondition != WriteCondition.Never )
                || descriptor.CustParams.Values.Any( value => value.WriteCondition != WriteCondition.Never )
                || descriptor.MLParams.Values.Any( value => value.WriteCondition != WriteCondition.Never );

            SqlCommand dbCommand = new SqlCommand();

            if ( useValues )
            {
                commandText.Append( "( " );

                // Derived levels share the base row's id. It is written into the text as an
                // integer literal, not as a parameter.
                if ( !descriptor.IsBase && descriptor.HasId )
                {
                    commandText.Append( "id, " );
                }

                // The three column loops must run in the same order and with the same Never filter
                // as the three VALUES loops below, or columns and placeholders will not line up.
                foreach ( Field fieldCur in descriptor.Fields.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );
                    }
                }

                foreach ( Field fieldCur in descriptor.CustParams.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );
                    }
                }

                foreach ( Field fieldCur in descriptor.MLParams.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );
                    }
                }

                // Strips the trailing ", ". useValues guarantees at least one entry was appended.
                commandText.Remove( commandText.Length - 2, 2 );

                commandText.Append( ") VALUES( " );

                // Mirrors the id column added to the column list above.
                if ( !descriptor.IsBase && descriptor.HasId )
                {
                    commandText.Append( Id );
                    commandText.Append( ", " );
                }

                // Plain fields get a placeholder here and their values later in FillParameters.
                foreach ( Field fieldCur in descriptor.Fields.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( '@' );
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );
                    }
                }

                foreach ( Field fieldCur in descriptor.CustParams.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( '@' );
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );

                        CustomParameters curParameter = (CustomParameters)fieldCur.FieldInfo.GetValue( this );

                        // The whole container is stored as XML text from AsXml. A null container
                        // is stored as a single space.
                        dbCommand.Parameters.Add( new SqlParameter( "@" + fieldCur.NameInDatabase, curParameter == null ? " " : curParameter.AsXml() ) );
                    }
                }

                foreach ( Field fieldCur in descriptor.MLParams.Values )
                {
                    if ( fieldCur.WriteCondition != WriteCondition.Never )
                    {
                        commandText.Append( '@' );
                        commandText.Append( fieldCur.NameInDatabase );
                        commandText.Append( ", " );

                        MultiCultureParameter curParameter = (MultiCultureParameter)fieldCur.FieldInfo.GetValue( this );
                        // Same whole-column XML treatment as the CustomParameters loop above, with
                        // a single space for a null value.
                        dbCommand.Parameters.Add( new SqlParameter( "@" + fieldCur.NameInDatabase, curParameter == null ? " " : curParameter.AsXml() ) );
                    }
                }

                // Strips the trailing ", " before closing VALUES.
                commandText.Remove( commandText.Length - 2, 2 );

                commandText.Append( ')' );
            }
            else
            {
                commandText.Append( " DEFAULT VALUES" );
            }

            commandText.Append( "; " );

            // The alias newID is the column name that Create reads.
            if ( descriptor.IsBase )
            {
                commandText.Append( "SELECT SCOPE_IDENTITY() AS newID;" );
            }

            dbCommand.CommandText = commandText.ToString();

            // With create set to true, FillParameters binds every field that is not Never,
            // ignoring write access level and NotNull.
            FillParameters( dbCommand, true, descriptor.Fields.Values, listParameterInstances );

            return dbCommand;
        }

        /// <summary>
        /// Hook for the read path when the level has an id column but the object's id is still -1.
        /// An override fills pairs with (column, value) lookups and returns the level to grant.
        /// This default leaves pairs null and returns None, so such a read throws
        /// ReadFailException.
        /// </summary>
        protected virtual AccessLevel AccessMembers( ref Tuple<string, string>[] pairs )
        {
            return AccessLevel.None;
        }

        /// <summary>
        /// Checked by DataOut after format validation. This default allows every write.
        /// </summary>
        public virtual bool CanModify( params ParamSpecifier[] strParams )
        {
            return true;
        }

        /// <summary>
        /// Needs a stored row and a level at or above Admin in the enum's numeric order.
        /// </summary>
        public virtual bool CanDelete()
        {
            return !IsEmpty() && !( accessLevel < AccessLevel.Admin );
        }

        /// <summary>
        /// Deletes the rows of every level in the caller's transaction, then marks the object empty
        /// again.
        /// </summary>
        public virtual void Delete( Transaction transaction )
        {
            if ( !CanDelete() )
            {
                throw new DeleteFailException( "This object does not have delete priveleges" );
            }

            // The reverse of Create's order: derived rows go first and the base row last.
            foreach ( Type typeCur in GetTypeHierarchyListReverse() )
            {
                Delete( GetTypeDescriptor( typeCur ), transaction );
            }

            id = -1;
        }

        /// <summary>
        /// Deletes one level's row, matched on that level's primary keys. The key "id" binds Id.
        /// Any other key binds the string that GetValue returns for it. Afterwards the object's
        /// level drops to None.
        /// </summary>
        public void Delete( PersistentInformationDescriptor d, Transaction transaction )
        {
            SqlCommand dbCommand = new SqlCommand( string.Empty, transaction.SqlConnection, transaction.SqlTransaction );

            string strQuery = "DELETE FROM " + d.DatabaseTableName + " WHERE ";

            // Example: keys ["id", "code"] give "WHERE id = @id AND code = @code".
            for ( int i = 0; i < d.PrimaryKeys.Length; ++i )
            {
                string key = d.PrimaryKeys[i];
                if ( key == "id" )
                {
                    strQuery += "id = @id";
                    dbCommand.Parameters.Add( new SqlParameter( "@id", Id ) );
                }
                else
                {
                    // Key values are looked up across the type chain by GetValue in the "en"
                    // culture and sent as strings, and the server converts them to the column
                    // type.
                    Parameter param = d.AllParameters[key];
                    if ( param.Type == ParameterType.Field )
                    {
                        Field fld = (Field)param.Value;
                        strQuery += fld.NameInDatabase + " = @" + fld.NameInDatabase;
                        dbCommand.Parameters.Add( new SqlParameter( "@" + fld.NameInDatabase, GetValue( key ) ) );
                    }
                }

                if ( i < d.PrimaryKeys.Length - 1 )
                {
                    strQuery += " AND ";
                }
            }

            dbCommand.CommandText = strQuery;

            dbCommand.ExecuteNonQuery();

            // A deleted object keeps no rights to its former row.
            accessLevel = AccessLevel.None;
        }

        /// <summary>
        /// Loads the named values from the database, decoding the names with the "en" culture.
        /// </summary>
        public void Validate( params string[] parameterNames )
        {
            Validate( new CultureInfo( "en" ), parameterNames );
        }

        public void Validate( CultureInfo culture, params string[] parameterNames )
        {
            Validate( Functions.Decode( parameterNames, culture ) );
        }

        /// <summary>
        /// Loads the requested values level by level, base first, each level with its own query. It
        /// reads the database, unlike Validate(bool, ...), which only checks formats.
        /// </summary>
        public virtual void Validate( IEnumerable<ParamSpecifier> parameters )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                Validate( GetTypeDescriptor( typeCur ), parameters );

                // When the only request is "id", the loop stops after the base level, so a request
                // for "id" alone runs a single query.
                if ( parameters != null && parameters.Count() == 1 && parameters.First().FieldName == "id" )
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A null parameter name means the whole field and passes. Any other name must be a valid
        /// XML NCName. For example, "title" passes, while "my title" or "1st" become
        /// FormatException.
        /// </summary>
        private static void VerifyParameterName( ParamSpecifier ps )
        {
            // parameter names become element names inside the xml columns
            if ( ps.ParameterName == null )
            {
                return;
            }

            // VerifyNCName signals bad input with XmlException or ArgumentException, and both
            // become the same FormatException.
            try
            {
                XmlConvert.VerifyNCName( ps.ParameterName );
            }
            catch ( XmlException )
            {
                throw new FormatException( "'" + ps.ParameterName + "' is not a valid parameter name" );
            }
            catch ( ArgumentException )
            {
                throw new FormatException( "'" + ps.ParameterName + "' is not a valid parameter name" );
            }
        }

        /// <summary>
        /// Values loaded later into the returned instance land in the object, because a freshly
        /// created instance is stored back into the field first.
        /// </summary>
        private T GetValueInstantiated<T>( FieldInfo fieldInfo ) where T : new()
        {
            // gets a value from an object field, instantiating it if necessary
            // because we know it's not null, we know that we can call the default constructor
            T result = (T)fieldInfo.GetValue( this );

            if ( result == null )
            {
                result = new T();
                fieldInfo.SetValue( this, result );
            }

            return result;
        }

        public string PrimaryIdSpecifiers( PersistentInformationDescriptor descriptor, SqlCommand dbCommand )
        {
            string idSpecifiers = string.Empty;
            for ( int i = 0; i < descriptor.PrimaryKeys.Length; ++i )
            {
                string key = descriptor.PrimaryKeys[i];
                if ( key == "id" )
                {
                    idSpecifiers += "id = @id";
                    dbCommand.Parameters.Add( new SqlParameter( "@id", Id ) );
                }
                else
                {
                    Parameter param = descriptor.AllParameters[key];
                    if ( param.Type == ParameterType.Field )
                    {
                        Field fld = (Field)param.Value;
                        idSpecifiers += fld.NameInDatabase + " = @" + fld.NameInDatabase;
                        dbCommand.Parameters.Add( new SqlParameter( "@" + fld.NameInDatabase, GetValue( key ) ) );
                    }
                }
                if ( i < descriptor.PrimaryKeys.Length - 1 )
                {
                    idSpecifiers += " AND ";
                }
            }
            return idSpecifiers;
        }

        /// <summary>
        /// Reads one level's row on a separate connection. It builds the select list, either from
        /// the request or as *, and chooses the WHERE clause: primary keys when the level has no id
        /// column or the id is known, otherwise the pairs from AccessMembers. It then copies the
        /// single row into fields and XML slots.
        /// </summary>
        public virtual void Validate( PersistentInformationDescriptor descriptor, IEnumerable<ParamSpecifier> parameters )
        {
            ICollection<Field> fieldsToCopy = null;

            // this hold info about custom params that need to be copied
            List<ParameterInstance> listParamInstances = new List<ParameterInstance>();

            StringBuilder query = new StringBuilder( "SELECT " );

            // The same request list is passed to every level, so names this level does not declare
            // are skipped here.
            if ( parameters != null && parameters.Any() )
            {
                bool idSpecified = false;
                List<Field> listFields = new List<Field>();

                foreach ( ParamSpecifier param in parameters )
                {
                    // "id" is handled apart and selected at most once.
                    if ( param.FieldName == "id" )
                    {
                        idSpecified = true;
                    }
                    else if ( descriptor.AllParameters.TryGetValue( param.FieldName, out Parameter paramCur ) && paramCur.Type == ParameterType.Field )
                    {
                        Field fld = (Field)paramCur.Value;

                        VerifyParameterName( param );

                        // A named parameter or a CustomParameters field is read out of the XML
                        // column. A MultiCultureParameter is read per culture. Anything else is a
                        // plain column.
                        if ( param.ParameterName != null || fld.FieldInfo.FieldType == typeof( CustomParameters ) )
                        {
                            ParameterInstance instance = new ParameterInstance();
                            instance.Field = fld;
                            instance.CustomParameters = GetValueInstantiated<CustomParameters>( fld.FieldInfo );
                            instance.ParameterSpecifier = param;
                            listParamInstances.Add( instance );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( MultiCultureParameter ) )
                        {
                            // The container is created and stored now, so FillFromRow can write
                            // the loaded culture values into the object.
                            ParameterInstance instance = new ParameterInstance();
                            instance.Field = fld;
                            instance.MultiCultureParameter = GetValueInstantiated<MultiCultureParameter>( fld.FieldInfo );
                            instance.ParameterSpecifier = param;
                            listParamInstances.Add( instance );
                        }
                        else
                        {
                            listFields.Add( fld );
                        }
                    }
                }

                // Only the plain columns are copied field by field; the XML slots go through
                // listParamInstances.
                fieldsToCopy = listFields;

                if ( idSpecified )
                {
                    query.Append( "id, " );
                }

                foreach ( Field fieldCur in listFields )
                {
                    query.Append( fieldCur.NameInDatabase );
                    query.Append( ", " );
                }

                // FillFromRow looks for columns named field__param__culture or field__culture, so
                // the expression from CustParamQuery has to produce that alias.
                foreach ( ParameterInstance prmInstCur in listParamInstances )
                {
                    query.Append( Functions.CustParamQuery( prmInstCur.ParameterSpecifier, prmInstCur.Field.MaximumLength ) );
                    query.Append( ", " );
                }

                // Nothing on this level was requested, so it runs no query and leaves the access
                // level alone.
                if ( listFields.Count == 0 && listParamInstances.Count == 0 && !idSpecified )
                {
                    // wasn't specified with ids
                    return;
                }

                // Replaces the trailing ", " with the space that precedes FROM.
                query.Remove( query.Length - 2, 2 );
                query.Append( " " );
            }
            else
            {
                // collect all the fields
                fieldsToCopy = descriptor.Fields.Values;

                // SELECT * loads every plain field. No XML slots are built on this path, so
                // FillFromRow sets no CustomParameters or MultiCultureParameter values.
                query.Append( "* " );
            }

            // The read uses its own connection rather than a caller's transaction.
            SqlConnection connection = NewConnection();
            connection.Open();

            // ReadUncommitted lets this separate connection read rows that other open transactions
            // have not committed.
            SqlTransaction rt = connection.BeginTransaction( IsolationLevel.ReadUncommitted );
            DataSet data = new DataSet();
            SqlDataAdapter adapter = new SqlDataAdapter();
            // Filled by one of two branches: a primary-key WHERE when the level has no id column
            // or the id is known, otherwise a lookup built from AccessMembers.
            SqlCommand selectCommand = null;

            // do we have a specified id? or do we have to search it based 
            // on other info (e.g., game.playerVeto....
            if ( !descriptor.HasId || id != -1 )
            {
                query.Append( "FROM " );
                query.Append( descriptor.DatabaseTableName );
                query.Append( " WHERE " );

                selectCommand = new SqlCommand();

                query.Append( PrimaryIdSpecifiers( descriptor, selectCommand ) );
                selectCommand.CommandText = query.ToString();
                selectCommand.Connection = connection;
                selectCommand.Transaction = rt;

                // Math.Max on the numeric values only ever raises the level. A level already
                // numerically above Public is kept, and anything lower becomes Public.
                accessLevel = (AccessLevel)Math.Max( (int)accessLevel, (int)AccessLevel.Public );
            }
            else
            {
                // Item1 of each pair is the column name and Item2 the value to match.
                Tuple<string, string>[] lookupFields = null;

                // The level becomes whatever AccessMembers grants, if that is higher than the
                // current one.
                accessLevel = (AccessLevel)Math.Max( (int)accessLevel, (int)AccessMembers( ref lookupFields ) );
                // No lookup pairs means the row cannot be located, so the read transaction is
                // rolled back and the connection closed before throwing.
                if ( lookupFields == null )
                {
                    rt.Rollback();
                    connection.Close();
                    throw new ReadFailException( "No way of accessing object (" + GetType().Name + ")" );
                }

                string strQuery = query + "FROM " + descriptor.DatabaseTableName + " WHERE ";

                for ( int i = 0; i < lookupFields.Length; ++i )
                {
                    // Example: pairs ("name", "x") and ("owner", "3") give "WHERE name = @name AND
                    // owner = @owner", with the values bound as strings.
                    strQuery += lookupFields[i].Item1 + " = @" + lookupFields[i].Item1 + ( i == lookupFields.Length - 1 ? "" : " AND " );
                }
                selectCommand = new SqlCommand( strQuery );
                selectCommand.Connection = connection;
                selectCommand.Transaction = rt;

                foreach ( Tuple<string, string> par in lookupFields )
                {
                    selectCommand.Parameters.Add( new SqlParameter( "@" + par.Item1, par.Item2 ) );
                }
            }

            adapter.SelectCommand = selectCommand;

            try
            {
                // On SqlException the connection is closed and the error is rethrown with the
                // command text appended.
                adapter.Fill( data );
            }
            catch ( SqlException e )
            {
                connection.Close();
                throw new ApplicationException( e.Message + " " + selectCommand.CommandText );
            }

            // The read transaction is committed and the connection closed before the data is
            // processed, so no database resources are held while fields are filled.
            rt.Commit();
            connection.Close();

            // Exactly one row is expected. More than one throws ReadFailException, and none throws
            // ObjectNotFoundException carrying the current id, which is -1 on the lookup path.
            if ( data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0 )
            {
                if ( data.Tables[0].Rows.Count > 1 )
                {
                    throw new ReadFailException( "Can't happen, ids are unique" );
                }

                DataRow row = data.Tables[0].Rows[0];

                // Present when id was requested or with SELECT *. On the lookup path this is how
                // the object learns its id; the field is assigned directly, bypassing the setter.
                if ( data.Tables[0].Columns["id"] != null )
                {
                    id = Convert.ToInt32( row["id"].ToString() );
                }

                // Copying runs after the level was raised above, so the new level decides which
                // columns FillFromRow accepts.
                FillFromRow( row, fieldsToCopy, listParamInstances );

                return;
            }
            else
            {
                throw new ObjectNotFoundException( id );
            }
        }

        /// <summary>
        /// Decodes the names with the given culture and forwards to the ParamSpecifier overload.
        /// </summary>
        public void DataOut( Transaction transaction, CultureInfo culture, params string[] parameters )
        {
            DataOut( transaction, Functions.Decode( parameters, culture ) );
        }

        /// <summary>
        /// Steps run in this order: format validation of the named values (all fields when the list
        /// is null), then CanModify, then one UPDATE batch per level, base first, in the caller's
        /// transaction.
        /// </summary>
        public virtual void DataOut( Transaction transaction, ParamSpecifier[] parameters )
        {
            Validate( false, parameters );

            if ( !CanModify( parameters ) )
            {
                throw new AccessException( "Can't modify object in current state" );
            }

            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                DataOut( GetTypeDescriptor( typeCur ), transaction, parameters );
            }
        }

        /// <summary>
        /// Writes one level. Names this level does not declare are skipped. A null or empty list
        /// writes every plain field of the level but none of its XML slots. When nothing passes the
        /// write filters, no command is run.
        /// </summary>
        public virtual void DataOut( PersistentInformationDescriptor d, Transaction transaction, ParamSpecifier[] parameters )
        {
            // A level with an id column cannot be updated until the object has an id.
            if ( d.HasId && IsEmpty() )
            {
                throw new WriteFailException( "Object must be valid before writing to database" );
            }

            // Below Private, writes are refused, whatever the field-level write access.
            if ( accessLevel < AccessLevel.Private )
            {
                throw new WriteFailException( "This class doesn't have enough privileges to be written to database" );
            }

            List<ParameterInstance> paramInstances = new List<ParameterInstance>();
            ICollection<Field> fieldsToCopy = null; // these fields are not custom parameters
            if ( parameters != null && parameters.Length > 0 )
            {
                List<Field> listFields = new List<Field>();

                foreach ( ParamSpecifier param in parameters )
                {
                    Parameter paramCur;
                    if ( !d.AllParameters.TryGetValue( param.FieldName, out paramCur ) || paramCur.Type != ParameterType.Field )
                    {
                        continue;
                    }

                    Field fld = (Field)paramCur.Value;

                    // Parameter names become XML element names in the generated XQuery, so invalid
                    // ones are rejected before any SQL is built.
                    VerifyParameterName( param );

                    if ( param.ParameterName != null || fld.FieldInfo.FieldType == typeof( CustomParameters ) )
                    {
                        ParameterInstance prmInst = new ParameterInstance();
                        prmInst.Field = fld;
                        // When the field is null, an empty container stands in; it is not stored
                        // back into the object.
                        prmInst.CustomParameters = (CustomParameters)fld.FieldInfo.GetValue( this ) ?? new CustomParameters();
                        prmInst.ParameterSpecifier = param;

                        paramInstances.Add( prmInst );
                    }
                    else if ( fld.FieldInfo.FieldType == typeof( MultiCultureParameter ) )
                    {
                        ParameterInstance prmInst = new ParameterInstance();
                        prmInst.Field = fld;
                        prmInst.MultiCultureParameter = (MultiCultureParameter)fld.FieldInfo.GetValue( this ) ?? new MultiCultureParameter();
                        prmInst.ParameterSpecifier = param;

                        paramInstances.Add( prmInst );
                    }
                    else
                    {
                        listFields.Add( fld );
                    }
                }

                fieldsToCopy = listFields;
            }
            else
            {
                fieldsToCopy = d.Fields.Values;
            }

            // Returns null when no field or slot survives the write filters.
            SqlCommand updateCommand = DataOutCommand( d, fieldsToCopy, paramInstances );

            if ( updateCommand != null )
            {
                updateCommand.Connection = transaction.SqlConnection;
                updateCommand.Transaction = transaction.SqlTransaction;

                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the expression srcParameter from row idSrc of srcTableName, aliased as res, and,
        /// if the result is non-empty, writes it into destField of this object's row in the
        /// destDesc table. Both statements run in transaction t.
        /// </summary>
        protected void CopyData( PersistentInformationDescriptor destDesc, string srcTableName, int idSrc, string srcParameter, string destField, Transaction t )
        {
            string ret = null;
            ParamSpecifier param = Functions.Decode( srcParameter, new CultureInfo( "en" ) );

            string cmd = "SELECT " + srcParameter + " AS res FROM " + srcTableName + " WHERE id = @id";

            SqlCommand dCommand = new SqlCommand( cmd, t.SqlConnection, t.SqlTransaction );

            dCommand.Parameters.Add( new SqlParameter( "@id", idSrc ) );

            SqlDataReader reader = null;
            try
            {
                reader = dCommand.ExecuteReader();
            }
            catch ( SqlException e )
            {
                if ( reader != null )
                {
                    reader.Close();
                }
                throw new CreateFailException( e.Message + "\ncmd: " + dCommand.CommandText );
            }

            // When several rows come back, the last one wins.
            while ( reader.Read() )
            {
                ret = Convert.ToString( reader["res"] );
            }

            reader.Close();

            // A NULL result converts to an empty string and so skips the update, the same as an
            // empty value.
            if ( ret != null && ret.Length > 0 )
            {
                string updCmd = "UPDATE " + destDesc.DatabaseTableName + " SET " + destField + " = @data WHERE id = @id";

                new SqlCommand( updCmd, t.SqlConnection, t.SqlTransaction )
                { Parameters = { new SqlParameter( "@id", Id ), new SqlParameter( "@data", ret ) } }.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// An empty value passes when the field is not required and fails when it is. A non-null
        /// value must match Pattern, and the field's own PatternErrorMessage is used when one is set.
        /// </summary>
        protected void Validate( Field field, string val, ParamSpecifier ps )
        {
            if ( ( val == null || val == string.Empty ) && !field.IsRequired )
            {
                // nothing to validate if the data is empty
                return;
            }

            if ( val == null || val == string.Empty )
            {
                throw new FormatException( "'" + field.NameInDatabase + "' is required" );
            }

            // Match succeeds when the pattern matches anywhere in val, so a pattern must anchor
            // both ends to constrain the whole value.
            if ( val != null && field.Pattern != null && !field.Pattern.Match( val ).Success )
            {
                throw new FormatException( field.PatternErrorMessage != null ? field.PatternErrorMessage : "'" + field.NameInDatabase + "' is not of valid format" );
            }

            // subclasses should check the length to avoid all kinds of nastiness
        }

        /// <summary>
        /// Chooses what to check by the field's declared type. Null containers count as empty and
        /// fail only if the field is required. A null FieldName in ps means "check every stored
        /// value". Otherwise only the value that ps names is checked.
        /// </summary>
        protected void Validate( Field field, ParamSpecifier ps )
        {
            Type t = field.FieldInfo.FieldType;
            object val = field.FieldInfo.GetValue( this );
            CustomParameters custParams;
            MultiCultureParameter mlParams;

            if ( t == typeof( CustomParameters ) )
            {
                custParams = (CustomParameters)val;

                if ( custParams == null )
                {
                    Validate( field, null, ps );
                    return;
                }

                // FieldName is null only on the check-everything path, where every culture of
                // every parameter is validated.
                if ( ps.FieldName == null && custParams.Parameters != null )
                {
                    // enumerate all
                    foreach ( MultiCultureParameter cur in custParams.Parameters.Values )
                    {
                        if ( cur.Values != null )
                        {
                            foreach ( string strCur in cur.Values.Values )
                            {
                                Validate( field, strCur, ps );
                            }
                        }
                    }
                    return;
                }
                // Checks the single value that ps addresses, or null when it is absent.
                Validate( field, custParams.GetValue( ps ), ps );
                return;
            }

            if ( t == typeof( MultiCultureParameter ) )
            {
                mlParams = (MultiCultureParameter)val;
                if ( mlParams == null )
                {
                    Validate( field, null, ps );
                    return;
                }
                // Same check-everything rule for MultiCultureParameter, checking one value per
                // culture.
                if ( ps.FieldName == null && mlParams.Values != null )
                {
                    foreach ( string strCur in mlParams.Values.Values )
                    {
                        Validate( field, strCur, ps );
                    }
                    return;
                }
                // Checks only the value for ps.Culture.
                Validate( field, mlParams.GetValue( ps.Culture ), ps );
                return;
            }

            // Numbers, dates, enums and nested objects are not checked here.
            if ( t != typeof( string ) )
            {
                return;
            }

            Validate( field, (string)val, ps );
        }

        /// <summary>
        /// Only checks formats and never touches the database. With a null list it checks every
        /// Field of every level. Otherwise it checks each named field on every level that declares
        /// it.
        /// </summary>
        public virtual void Validate( bool creating, ParamSpecifier[] paramList )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                PersistentInformationDescriptor descriptor = GetTypeDescriptor( typeCur );

                if ( paramList == null )
                {
                    // scroll through params of the class
                    // not parameters of parents in this case because main tables don't contain any info
                    foreach ( Parameter param in descriptor.AllParameters.Values )
                    {
                        if ( param.Type != ParameterType.Field )
                        {
                            continue;
                        }

                        // An all-null specifier tells Validate(Field, ps) to check every stored
                        // value.
                        Validate( (Field)param.Value, new ParamSpecifier( null, null, null ) );
                    }
                }
                else
                {
                    // Names that no level declares are skipped without error.
                    foreach ( ParamSpecifier ps in paramList )
                    {
                        if ( descriptor.AllParameters.TryGetValue( ps.FieldName, out Parameter paramCur ) && paramCur.Type == ParameterType.Field )
                        {
                            Validate( (Field)paramCur.Value, ps );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The full check that Create runs before inserting.
        /// </summary>
        public void Validate()
        {
            Validate( true, null );
        }

        /// <summary>
        /// Adds to prms a SELECT expression for each requested specifier, for use in a caller-built
        /// query. Known fields are access-checked, prefixed with strTable and renamed to their
        /// database names. Unknown names either throw or, when mustExist is false, pass through as
        /// raw columns.
        /// </summary>
        public void PrepareForReading( AccessLevel level, bool mustExist, string strTable, Dictionary<ParamSpecifier, string> prms, params ParamSpecifier[] paramSpecifiers )
        {
            // strTable is used for where parameter is located ie.: flightSimulator.data
            string strTableData = strTable != null ? strTable + "." : string.Empty;

            // Example: strTable "t" and specifier "id" map to "t.id".
            for ( int i = 0; i < paramSpecifiers.Length; ++i )
            {
                ParamSpecifier ps = paramSpecifiers[i];

                // id needs no access check and is added once even if requested twice.
                if ( ps.FieldName == "id" )
                {
                    if ( !prms.ContainsKey( ps ) )
                    {
                        prms.Add( ps, strTableData + ps.FieldName );
                    }
                }
                else
                {
                    // Rejects parameter names that are not valid XML names before they reach SQL
                    // text.
                    VerifyParameterName( ps );

                    Parameter paramCur = null;

                    // go down the chain so that we can get parameters of parent classes...
                    // this easily done while scrolling through all the parameters of the class
                    foreach ( Type typeCur in GetTypeHierarchyList() )
                    {
                        // Searches base first. TryGetValue sets paramCur to null on a miss, so it
                        // stays null when no level declares the name.
                        if ( GetTypeDescriptor( typeCur ).AllParameters.TryGetValue( ps.FieldName, out paramCur ) )
                        {
                            break;
                        }
                    }

                    bool isField = paramCur != null && paramCur.Type == ParameterType.Field;

                    if ( mustExist && !isField )
                    {
                        throw new ApplicationException( "Parameter '" + ps.FieldName + "' not found" );
                    }

                    // Unknown names become "name AS alias" without the table prefix or any access
                    // check.
                    if ( !isField )
                    {
                        if ( !prms.ContainsKey( ps ) )
                        {
                            prms.Add( ps, ps.FieldName + " AS " + Functions.CustParamSql( ps ) );
                        }

                        continue;
                    }

                    Field fld = (Field)paramCur.Value;

                    // A field whose read level is above the requested level stops the whole
                    // preparation with AccessException.
                    if ( fld.ReadAccessLevel > level)
                    {
                        throw new AccessException( "Cannot read param '" + ps.FieldName + "', insufficient access" );
                    }

                    // The local and the array slot are both updated, so after the call the
                    // caller's array carries the database column name.
                    if ( ps.FieldName != fld.NameInDatabase )
                    {
                        ps.FieldName = fld.NameInDatabase;
                        paramSpecifiers[i].FieldName = fld.NameInDatabase;
                    }

                    // XML-backed values use the XQuery expression limited to MaximumLength. This
                    // branch adds without checking for an existing key, so a repeated specifier
                    // throws ArgumentException.
                    if ( ps.ParameterName != null || fld.FieldInfo.FieldType == typeof( MultiCultureParameter ) )
                    {
                        prms.Add( ps, strTableData + Functions.CustParamQuery( ps, fld.MaximumLength ) );
                    }
                    else
                    {
                        // Plain columns are added only once per specifier.
                        if ( !prms.ContainsKey( ps ) )
                        {
                            prms.Add( ps, strTableData + ps.FieldName + " AS " + Functions.CustParamSql( ps ) );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strict variant: no table prefix, and unknown names throw.
        /// </summary>
        internal void PrepareForReading( AccessLevel level, Dictionary<ParamSpecifier, string> prms, params ParamSpecifier[] strParams )
        {
            PrepareForReading( level, true, null, prms, strParams );
        }

        /// <summary>
        /// Assigns a field that holds another stored object, found by name in the levels' Fields
        /// tables, base first. It throws when the name is missing or the field's type is not a
        /// PersistentInformation subclass.
        /// </summary>
        public void Param( string paramName, PersistentInformation value )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).Fields.TryGetValue( paramName, out Field fld );
                if ( fld != null )
                {
                    if ( !fld.FieldInfo.FieldType.IsSubclassOf( typeof( PersistentInformation ) ) )
                    {
                        throw new ApplicationException( "Parameter '" + paramName + "' is not a database object" );
                    }

                    fld.FieldInfo.SetValue( this, value );

                    return;
                }
            }

            throw new ApplicationException( "Parameter '" + paramName + "' not found" );
        }

        // Utilities...
        public void SetValue( string paramName, string value )
        {
            // Defaults to the "en" culture, and an unknown name throws.
            SetValue( paramName, value, new CultureInfo( "en" ) );
        }

        /// <summary>
        /// Unknown names throw.
        /// </summary>
        public void SetValue( string paramName, string value, CultureInfo lang )
        {
            SetValue( paramName, value, lang, true );
        }

        /// <summary>
        /// Converts a string into the field's declared type and assigns it to the first level, base
        /// first, that declares the name. Unsupported field types throw. When mustExist is false,
        /// unknown names are ignored, which is how Collect skips columns it cannot map.
        /// </summary>
        public void SetValue( string parameterName, string value, CultureInfo culture, bool mustExist )
        {
            // decode plus search the chain for the parameter
            ParamSpecifier ps = Functions.Decode( parameterName, culture );

            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                if ( GetTypeDescriptor( typeCur ).AllParameters.TryGetValue( ps.FieldName, out Parameter param ) )
                {
                    if ( param.Type == ParameterType.Field )
                    {
                        Field fld = (Field)param.Value;

                        // A CustomParameters field is handled only when a parameter name is given.
                        // Without one it matches none of the branches below and ends in "not
                        // supported".
                        if ( ps.ParameterName != null && fld.FieldInfo.FieldType == typeof( CustomParameters ) )
                        {
                            CustomParameters custParams = GetValueInstantiated<CustomParameters>( fld.FieldInfo );
                            custParams.SetValue( ps, value );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( MultiCultureParameter ) )
                        {
                            // Stores the value under the specifier's culture, creating and storing
                            // the container first if needed.
                            MultiCultureParameter mlParams = GetValueInstantiated<MultiCultureParameter>( fld.FieldInfo );
                            mlParams.SetValue( ps.Culture, value );
                        }
                        else if ( fld.FieldInfo.FieldType.IsSubclassOf( typeof( PersistentInformation ) ) )
                        {
                            // A null value clears the reference.
                            if ( value == null )
                            {
                                fld.FieldInfo.SetValue( this, null );
                            }
                            else
                            {
                                // Builds an id-only reference with Public access and no database
                                // read. The field type needs a parameterless constructor.
                                PersistentInformation dbObj = (PersistentInformation)Activator.CreateInstance( fld.FieldInfo.FieldType );
                                if ( !Functions.IsPositiveNumber( value ) )
                                {
                                    throw new FormatException( "Invalid id '" + value + "' for database object parameter '" + ps.FieldName + "'" );
                                }
                                dbObj.Id = System.Convert.ToInt32( value );
                                dbObj.accessLevel = AccessLevel.Public;

                                fld.FieldInfo.SetValue( this, dbObj );
                            }
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( string ) )
                        {
                            // Inside an ASP.NET request, strings are HTML-encoded unless the field
                            // allows XML, so "<b>" is stored as "&lt;b&gt;". Outside a request the
                            // text is stored as given.
                            if ( System.Web.HttpContext.Current != null && !fld.AllowXml )
                            {
                                value = System.Web.HttpContext.Current.Server.HtmlEncode( value );
                            }

                            fld.FieldInfo.SetValue( this, value );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( int ) )
                        {
                            // Convert.ToInt32 turns null into 0 and throws FormatException for
                            // text that is not a number.
                            fld.FieldInfo.SetValue( this, Convert.ToInt32( value ) );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( byte ) )
                        {
                            fld.FieldInfo.SetValue( this, Convert.ToByte( value ) );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( bool ) )
                        {
                            // Only "true" in any letter case gives true. Any other text gives
                            // false, and null leaves the field unchanged.
                            if ( value != null )
                            {
                                fld.FieldInfo.SetValue( this, value.ToLower() == "true" );
                            }
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( DateTime ) )
                        {
                            // Parsed with the thread's current culture, not with the culture
                            // argument, which only selects the slot.
                            fld.FieldInfo.SetValue( this, Convert.ToDateTime( value ) );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( decimal ) )
                        {
                            // A leading "$" is removed, so "$12.50" becomes 12.50. An empty or
                            // null value fails at this index before conversion. The parse uses the
                            // thread's current culture.
                            if ( value[0] == '$' )
                            {
                                value = value.Remove( 0, 1 );
                            }
                            fld.FieldInfo.SetValue( this, Convert.ToDecimal( value ) );
                        }
                        else if ( fld.FieldInfo.FieldType == typeof( float ) )
                        {
                            fld.FieldInfo.SetValue( this, Convert.ToSingle( value ) );
                        }
                        else if ( fld.FieldInfo.FieldType.IsSubclassOf( typeof( Enum ) ) )
                        {
                            // Enum names are matched ignoring case.
                            fld.FieldInfo.SetValue( this, Enum.Parse( fld.FieldInfo.FieldType, value, true ) );
                        }
                        else
                        {
                            throw new ApplicationException( "Type of parameter " + parameterName + " is not supported" );
                        }
                    }
                    else if ( param.Type == ParameterType.ShallowField && ( (FieldInfo)param.Value ).FieldType == typeof( string ) )
                    {
                        // Shallow string fields are HTML-encoded whenever a request is active;
                        // there is no AllowXml check here. Shallow fields of other types are left
                        // untouched.
                        if ( System.Web.HttpContext.Current != null )
                        {
                            value = System.Web.HttpContext.Current.Server.HtmlEncode( value );
                        }

                        ( (FieldInfo)param.Value ).SetValue( this, value );
                    }
                    else if ( param.Type == ParameterType.Property && ( (PropertyInfo)param.Value ).PropertyType == typeof( string ) && ( (PropertyInfo)param.Value ).CanWrite )
                    {
                        // Only writable string properties are assigned, encoded the same way.
                        // Other properties are ignored.
                        if ( System.Web.HttpContext.Current != null )
                        {
                            value = System.Web.HttpContext.Current.Server.HtmlEncode( value );
                        }

                        ( (PropertyInfo)param.Value ).SetValue( this, value, null );
                    }

                    // Returns after the first level that declares the name, even when none of the
                    // branches assigned anything.
                    return;
                }
            }

            if ( mustExist )
            {
                throw new ApplicationException( "Parameter '" + parameterName + "' not found" );
            }
        }

        /// <summary>
        /// Formats in the "en" culture.
        /// </summary>
        public string GetValue( string paramName )
        {
            return GetValue( paramName, new CultureInfo( "en" ) );
        }

        /// <summary>
        /// Returns the value as a string, or null when no level declares the name. "id" and
        /// "accessLevel" are answered before any descriptor lookup, and other names are searched
        /// base first.
        /// </summary>
        public string GetValue( string parameterName, CultureInfo culture )
        {
            if ( parameterName == "id" )
            {
                return id.ToString();
            }
            else if ( parameterName == "accessLevel" )
            {
                return AccessLevel.ToString();
            }

            ParamSpecifier param = Functions.Decode( parameterName, culture );

            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).AllParameters.TryGetValue( param.FieldName, out Parameter par );

                if ( par == null )
                {
                    continue;
                }

                try
                {
                    switch ( par.Type )
                    {
                        case ParameterType.Field:
                            Field fld = (Field)par.Value;
                            // A parameter name reads one value out of the CustomParameters
                            // container. Without one, the container itself goes through
                            // Functions.Format.
                            if ( param.ParameterName != null && fld.FieldInfo.FieldType == typeof( CustomParameters ) )
                            {
                                CustomParameters custParams = (CustomParameters)fld.FieldInfo.GetValue( this );
                                return custParams == null ? null : custParams.GetValue( param );
                            }

                            if ( fld.FieldInfo.FieldType == typeof( MultiCultureParameter ) )
                            {
                                // We let this be empty if there is no value
                                MultiCultureParameter mlParams = (MultiCultureParameter)fld.FieldInfo.GetValue( this );
                                // Returns the value for the specifier's culture, or null when the
                                // field holds no container.
                                return mlParams == null ? null : mlParams.GetValue( param.Culture );
                            }

                            // Plain fields are formatted according to their declared type.
                            return Functions.Format( fld.FieldInfo.GetValue( this ), fld.FieldInfo.FieldType );
                        case ParameterType.Property:
                            PropertyInfo prop = (PropertyInfo)par.Value;
                            // Property getters can throw, and reflection wraps those exceptions in
                            // TargetInvocationException, which the catch below unwraps.
                            return Functions.Format( prop.GetValue( this, null ), prop.PropertyType );
                        case ParameterType.ShallowField:
                            FieldInfo shField = (FieldInfo)par.Value;
                            object res = shField.GetValue( this );
                            // Shallow fields are returned with ToString, with no type-specific
                            // formatting.
                            return res != null ? res.ToString() : null;
                    }
                }
                catch ( TargetInvocationException e )
                {
                    // Only the inner message is kept, prefixed with the parameter name.
                    throw new ApplicationException( "Error retrieving param '" + param.FieldName + "'. " + e.InnerException.Message );
                }
            }

            // Also reached when a level declares the name as a parameter kind the switch does not
            // handle.
            return null;
        }

        /// <summary>
        /// Finds the method registered under name, base first, and invokes it on this object. It
        /// returns that method's SearchResult and throws when no level registers the name.
        /// </summary>
        public SearchResult StateArray( string name, SearchContext sc, params string[] strParams )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).StateArrays.TryGetValue( name, out MethodInfo stateArrayInfo );

                if ( stateArrayInfo == null )
                {
                    continue;
                }

                // The target method must take exactly a SearchContext and a string array, in that
                // order.
                object[] args = new object[2] { sc, strParams };

                SearchResult sr;

                try
                {
                    sr = (SearchResult)stateArrayInfo.Invoke( this, args );
                }
                catch ( TargetInvocationException e )
                {
                    // The inner message and stack trace are surfaced, and the reflection wrapper
                    // is dropped.
                    throw new ApplicationException( e.InnerException.Message + "[" + e.InnerException.StackTrace + "]" );
                }

                return sr;
            }
            throw new ApplicationException( "State array '" + name + "' not found" );
        }

        /// <summary>
        /// Builds one batch for a level: one UPDATE for the plain fields that pass the filters,
        /// then for each XML slot a series of UPDATE ... .modify statements that create any missing
        /// elements and then replace the text. It returns null when nothing is written.
        /// </summary>
        private SqlCommand DataOutCommand( PersistentInformationDescriptor descriptor, IEnumerable<Field> fields, IEnumerable<ParameterInstance> custParams )
        {
            StringBuilder commandText = new StringBuilder();

            commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " );

            bool setValues = false;
            foreach ( Field fld in fields )
            {
                // A field is skipped when it is Never, when its write level is above the object's
                // level, or when it is NotNull and currently null. FillParameters with create set
                // to false applies the same test, so placeholders and bound values stay in step.
                if ( fld.WriteCondition == WriteCondition.Never || AccessLevel < fld.WriteAccessLevel || ( fld.WriteCondition == WriteCondition.NotNull && fld.FieldInfo.GetValue( this ) == null ) )
                {
                    continue;
                }

                commandText.Append( fld.NameInDatabase ).Append( " = @" ).Append( fld.NameInDatabase ).Append( ", " );

                setValues = true;
            }

            SqlCommand dbCommand = new SqlCommand();

            // With no plain column written, the text is cleared, so the batch starts directly with
            // the XML statements.
            if ( !setValues )
            {
                commandText.Clear();
            }
            else
            {
                commandText.Remove( commandText.Length - 2, 2 );

                // The plain-field UPDATE addresses the row by the level's primary keys, and
                // PrimaryIdSpecifiers binds them on dbCommand.
                commandText.Append( " WHERE " ).Append( PrimaryIdSpecifiers( descriptor, dbCommand ) ).Append( "; " );
            }

            foreach ( ParameterInstance prm in custParams )
            {
                // The write filters are applied to the slot's field. The NotNull test looks at the
                // container object, not at the single value.
                if ( prm.Field.WriteCondition == WriteCondition.Never || AccessLevel < prm.Field.WriteAccessLevel || ( prm.Field.WriteCondition == WriteCondition.NotNull && prm.Field.FieldInfo.GetValue( this ) == null ) )
                {
                    continue;
                }

                // CustomParameters slots run three statements. The first adds an empty parameter
                // element at the root if missing. The second adds a culture child holding "." if
                // missing. The third replaces its text with the variable @field__param__culture.
                // For example, field "descr", parameter "title" and culture "en" write to
                // /title/en. All three match on id = @id.
                if ( prm.CustomParameters != null )
                {
                    // creating the nodes
                    commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " )
                        .Append( prm.ParameterSpecifier.FieldName ).Append( ".modify('" )
                        .Append( "insert if(empty((/" ).Append( prm.ParameterSpecifier.ParameterName ).Append( ")[1])) then element " ).Append( prm.ParameterSpecifier.ParameterName ).Append( " {\"\"} else() as last into (/)')" )
                        .Append( " WHERE id = @id;" );

                    // The "." placeholder gives the culture element a text node, which the
                    // following replace value of statement needs in order to match.
                    commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " ).Append( prm.ParameterSpecifier.FieldName )
                        .Append( ".modify('" ).Append( "insert if(empty((/" ).Append( prm.ParameterSpecifier.ParameterName ).Append( "/" ).Append( prm.ParameterSpecifier.Culture ).Append( ")[1])) then <" ).Append( prm.ParameterSpecifier.Culture ).Append( " xml:lang=\"" ).Append( prm.ParameterSpecifier.Culture ).Append( "\">.</" ).Append( prm.ParameterSpecifier.Culture ).Append( "> else() as last into (/" ).Append( prm.ParameterSpecifier.ParameterName ).Append( ")[1]')" )
                        .Append( " WHERE id = @id; " );

                    // The sql:variable name must equal the parameter name that FillParameters
                    // builds for the slot.
                    commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " ).Append( prm.ParameterSpecifier.FieldName )
                        .Append( ".modify('" ).Append( "replace value of (/" ).Append( prm.ParameterSpecifier.ParameterName ).Append( "/" ).Append( prm.ParameterSpecifier.Culture ).Append( "/text())[1] with sql:variable(\"@" ).Append( prm.ParameterSpecifier.FieldName ).Append( "__" ).Append( prm.ParameterSpecifier.ParameterName ).Append( "__" ).Append( prm.ParameterSpecifier.Culture ).Append( "\")')" )
                        .Append( " WHERE id = @id; " );
                }
                else
                {
                    // creating the nodes
                    commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " ).Append( prm.ParameterSpecifier.FieldName )
                        .Append( ".modify('" ).Append( "insert if(empty((/" ).Append( prm.ParameterSpecifier.Culture ).Append( ")[1])) then <" ).Append( prm.ParameterSpecifier.Culture ).Append( " xml:lang=\"" ).Append( prm.ParameterSpecifier.Culture ).Append( "\">.</" ).Append( prm.ParameterSpecifier.Culture ).Append( "> else() as last into (/)')" )
                        .Append( " WHERE id = @id; " );

                    // MultiCultureParameter slots run two statements: add a root-level culture
                    // element holding "." if missing, then replace its text with @field__culture.
                    commandText.Append( "UPDATE " ).Append( descriptor.DatabaseTableName ).Append( " SET " ).Append( prm.ParameterSpecifier.FieldName )
                        .Append( ".modify('" ).Append( "replace value of (/" ).Append( prm.ParameterSpecifier.Culture ).Append( "/text())[1] with sql:variable(\"@" ).Append( prm.ParameterSpecifier.FieldName ).Append( "__" ).Append( prm.ParameterSpecifier.Culture ).Append( "\")')" )
                        .Append( " WHERE id = @id; " );
                }
                setValues = true;
            }

            if ( !setValues )
            {
                return null;
            }

            dbCommand.CommandText = commandText.ToString();

            // When no plain-field statement bound @id, it is added here for the XML statements.
            if ( dbCommand.Parameters.Count == 0 )
            {
                dbCommand.Parameters.Add( new SqlParameter( "@id", Id ) );
            }

            // Binds the plain field values and one parameter per XML slot.
            FillParameters( dbCommand, false, fields, custParams );

            return dbCommand;
        }

        /// <summary>
        /// Copies a fetched row into the object. Columns whose read level is above the object's
        /// current level are skipped. Nested objects become id-only references, and strings are
        /// trimmed. A NULL decimal becomes 0, and a NULL of any other type leaves the field as it
        /// was.
        /// </summary>
        private void FillFromRow( DataRow row, IEnumerable<Field> fields, IEnumerable<ParameterInstance> custParams )
        {
            // fills the calling object from sql result
            // it checks that the access is right

            foreach ( Field field in fields )
            {
                if ( AccessLevel < field.ReadAccessLevel )
                {
                    continue;
                }

                // The row must contain every column in fields, or the indexer throws; the select
                // list built in Validate guarantees this.
                object dataObj = row[field.NameInDatabase];

                if ( dataObj != null && dataObj != DBNull.Value )
                {
                    if ( field.FieldInfo.FieldType.IsSubclassOf( typeof( PersistentInformation ) ) )
                    {
                        PersistentInformation obj = (PersistentInformation)Activator.CreateInstance( field.FieldInfo.FieldType );

                        obj.Id = Convert.ToInt32( dataObj );
                        // The reference either inherits this object's level or gets Public, as set
                        // on the field.
                        obj.accessLevel = field.InheritAccessLevel ? accessLevel : AccessLevel.Public;

                        field.FieldInfo.SetValue( this, obj );
                    }
                    else
                    {
                        if ( dataObj.GetType() == typeof( string ) )
                        {
                            // Surrounding whitespace is removed, so "abc   " is stored as "abc".
                            dataObj = ( (string)dataObj ).Trim();
                        }

                        // The database value is assigned as it comes, so the column's type must
                        // match the field's type, or reflection throws ArgumentException.
                        field.FieldInfo.SetValue( this, dataObj );

                    }
                }
                else
                {
                    if ( field.FieldInfo.FieldType == typeof( decimal ) )
                    {
                        field.FieldInfo.SetValue( this, new decimal( 0 ) );
                    }
                }
            }

            foreach ( ParameterInstance prmInst in custParams )
            {
                // Slots follow the same read-level rule as plain fields.
                if ( AccessLevel < prmInst.Field.ReadAccessLevel )
                    continue;

                // NOTE: ML parameters are now also stored this way
                if ( prmInst.ParameterSpecifier.ParameterName != null )
                {
                    // Column alias for a named parameter: field__param__culture.
                    object dataObj = row[prmInst.ParameterSpecifier.FieldName + "__" + prmInst.ParameterSpecifier.ParameterName + "__" + prmInst.ParameterSpecifier.Culture];
                    if ( dataObj != null && dataObj != DBNull.Value )
                    {
                        prmInst.CustomParameters.SetValue( prmInst.ParameterSpecifier, dataObj.ToString() );
                    }
                }
                else
                {
                    // Column alias for a multi-culture value: field__culture.
                    object dataObj = row[prmInst.ParameterSpecifier.FieldName + "__" + prmInst.ParameterSpecifier.Culture];
                    if ( dataObj != null && dataObj != DBNull.Value )
                        prmInst.MultiCultureParameter.SetValue( prmInst.ParameterSpecifier.Culture, dataObj.ToString() );
                }
            }
        }

        /// <summary>
        /// Binds plain field values and XML slot values. When create is true, only Never fields are
        /// skipped. On update, the same access and NotNull filter as DataOutCommand applies.
        /// </summary>
        private void FillParameters( SqlCommand command, bool create, IEnumerable<Field> fields, IEnumerable<ParameterInstance> customParameters )
        {
            foreach ( Field field in fields )
            {
                object valueObj = field.FieldInfo.GetValue( this );

                if ( field.WriteCondition == WriteCondition.Never || !( create || AccessLevel >= field.WriteAccessLevel && ( field.WriteCondition != WriteCondition.NotNull || valueObj != null ) ) )
                {
                    continue;
                }

                // Chosen by the column name, not the type: any column whose database name starts
                // with "date" must hold a DateTime. It is sent as SmallDateTime, using the
                // DateTime's current-culture string.
                if ( field.NameInDatabase.StartsWith( "date" ) )
                {
                    string paramName = "@" + field.NameInDatabase;

                    command.Parameters.Add( paramName, SqlDbType.SmallDateTime );
                    command.Parameters[paramName].Value = ( (DateTime)valueObj ).ToString();
                }
                else if ( field.FieldInfo.FieldType.IsSubclassOf( typeof( PersistentInformation ) ) )
                {
                    PersistentInformation obj = (PersistentInformation)valueObj;

                    // A referenced object is stored as its Id, and a null reference as NULL.
                    command.Parameters.Add( new SqlParameter( "@" + field.NameInDatabase, obj == null ? DBNull.Value : (object)obj.Id ) );
                }
                else if ( field.FieldInfo.FieldType == typeof( decimal ) )
                {
                    decimal dec = (decimal)valueObj;
                    // The decimal -1 is written as NULL.
                    command.Parameters.Add( new SqlParameter( "@" + field.NameInDatabase, dec == -1.0m ? DBNull.Value : valueObj ) );
                }
                else
                {
                    command.Parameters.Add( new SqlParameter( "@" + field.NameInDatabase, valueObj == null ? DBNull.Value : valueObj ) );
                }
            }

            foreach ( ParameterInstance cur in customParameters )
            {
                // NOTE: ML parameters are now also stored this way
                string curString = null;
                if ( cur.CustomParameters != null )
                {
                    curString = cur.CustomParameters.GetValue( cur.ParameterSpecifier );
                }
                else
                {
                    curString = cur.MultiCultureParameter.GetValue( cur.ParameterSpecifier.Culture );
                }
                // An absent or empty value is sent as a single space.
                curString = ( curString == null || curString.Length == 0 ) ? " " : curString;

                // The name is field__param__culture, or field__culture when there is no parameter
                // name. It matches the sql:variable names in DataOutCommand and the aliases
                // FillFromRow reads.
                command.Parameters.Add( new SqlParameter( cur.ParameterSpecifier.FieldName + "__" +
                                                          ( cur.CustomParameters != null ? cur.ParameterSpecifier.ParameterName + "__" : string.Empty )
                                                          + cur.ParameterSpecifier.Culture, curString ) );
            }
        }

        /// <summary>
        /// Reads the change-tracking property registered for the field, base first. It returns
        /// false and leaves dateLastUpdate untouched when no level tracks that field.
        /// </summary>
        public bool LastUpdate( ParamSpecifier ps, ref DateTime dateLastUpdate )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).ChangeTrackers.TryGetValue( ps.FieldName, out PropertyInfo changeTracker );

                if ( changeTracker == null )
                {
                    continue;
                }

                dateLastUpdate = (DateTime)changeTracker.GetValue( this, null );

                return true;
            }

            return false;
        }

        /// <summary>
        /// Queries the first level, base first, that has a dateLastUpdate field, on its own
        /// connection. The result is not stored on the object. It returns default(DateTime) when no
        /// level has the field or no row matches.
        /// </summary>
        public DateTime DateLastUpdated()
        {
            DateTime lastUpdate = new DateTime();

            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).Fields.TryGetValue( "dateLastUpdate", out Field fldLastUpdate );

                if ( fldLastUpdate == null )
                {
                    continue;
                }

                SqlCommand dbCommand = new SqlCommand( "SELECT dateLastUpdate AS res FROM " + GetTypeDescriptor( typeCur ).DatabaseTableName + " WHERE id = @id" );
                dbCommand.Parameters.Add( new SqlParameter( "@id", Id ) );

                // The connection is closed in finally even when the query throws.
                SqlConnection newConnection = NewConnection();
                newConnection.Open();
                try
                {
                    SqlTransaction transaction = newConnection.BeginTransaction( IsolationLevel.ReadUncommitted );

                    dbCommand.Connection = newConnection;
                    dbCommand.Transaction = transaction;

                    SqlDataReader reader = dbCommand.ExecuteReader();

                    while ( reader.Read() )
                    {
                        lastUpdate = Convert.ToDateTime( reader["res"] );
                    }

                    reader.Close();
                    transaction.Commit();
                }
                finally
                {
                    newConnection.Close();
                }

                // Only the first level with the field is queried.
                break;
            }

            return lastUpdate;
        }

        /// <summary>
        /// Stamps dateLastUpdate with the current UTC time and writes just that column in the
        /// caller's transaction. It calls the per-level DataOut directly, which skips format
        /// validation and CanModify. It throws when no level has the field.
        /// </summary>
        public void MarkUpdated( Transaction transaction )
        {
            foreach ( Type typeCur in GetTypeHierarchyList() )
            {
                GetTypeDescriptor( typeCur ).Fields.TryGetValue( "dateLastUpdate", out Field fldLastUpdate );

                if ( fldLastUpdate == null )
                {
                    continue;
                }

                fldLastUpdate.FieldInfo.SetValue( this, DateTime.UtcNow );

                // DataOut refuses levels below Private and fields above the object's write level,
                // so the level is raised to System for this write and restored in finally, even if
                // the write fails.
                AccessLevel savedLevel = accessLevel;
                accessLevel = AccessLevel.System;

                try
                {
                    // The column name starts with "date", so FillParameters binds it as
                    // SmallDateTime, which stores the time to the minute.
                    ParamSpecifier[] specs = new ParamSpecifier[] { new ParamSpecifier( "dateLastUpdate", null, null ) };

                    DataOut( GetTypeDescriptor( typeCur ), transaction, specs );
                }
                finally
                {
                    accessLevel = savedLevel;
                }

                // Only the first level that has the field is written.
                return;
            }

            throw new ApplicationException( "Object doesn't have last update field" );
        }

        // convienience functions
        public static T[] Id2Obj<T>( AccessLevel level, SearchResult res ) where T : PersistentInformation, new()
        {
            // Treats each value of the search result as an id.
            return Id2Obj<T>( level, res.Fields );
        }

        /// <summary>
        /// Builds id-only objects at the given level without reading the database. Any failure to
        /// convert an id is rethrown as FormatException naming the bad string.
        /// </summary>
        public static T[] Id2Obj<T>( AccessLevel level, params string[] strIds ) where T : PersistentInformation, new()
        {
            T[] ret = new T[strIds.Length];

            for ( int i = 0; i < strIds.Length; ++i )
            {
                ret[i] = new T();
                try
                {
                    ret[i].Id = Convert.ToInt32( strIds[i].ToString() );
                }
                catch ( Exception )
                {
                    throw new FormatException( strIds[i] + " is not a valid id string" );
                }
                // The level is set after Id because the Id setter requires an empty object.
                ret[i].accessLevel = level;
            }
            return ret;
        }

        public static T[] Collect<T>( AccessLevel level, string[] strFields, SearchResult res ) where T : PersistentInformation, new()
        {
            return Collect<T>( level, strFields, res.Fields );
        }

        /// <summary>
        /// strResultData is a flat, row-major array with strFields.Length values per object. For
        /// example, fields {"id", "name"} with data {"4", "a", "9", "b"} give two objects, 4/"a"
        /// and 9/"b". Values left over after the integer division are ignored.
        /// </summary>
        public static T[] Collect<T>( AccessLevel level, string[] strFields, params string[] strResultData ) where T : PersistentInformation, new()
        {
            int count = strResultData.Length / strFields.Length;
            T[] ret = new T[count];
            int index = 0;

            for ( int j = 0; j < count; ++j )
            {
                T obj = new T();

                for ( int i = 0; i < strFields.Length; ++i )
                {
                    // "id" goes through the Id setter. Every other column goes through SetValue
                    // with mustExist set to false, so unknown columns are skipped.
                    if ( strFields[i] == "id" )
                    {
                        try
                        {
                            obj.Id = Convert.ToInt32( strResultData[index].ToString() );
                        }
                        catch ( FormatException )
                        {
                            throw new FormatException( strResultData[index] + " is not a valid id string" );
                        }
                        ++index;
                    }
                    else
                    {
                        // String values set here are HTML-encoded when a request is active, as
                        // SetValue does.
                        obj.SetValue( strFields[i], strResultData[index++], new CultureInfo( "en" ), false );
                    }
                }
                // The level is assigned after all values are set.
                obj.accessLevel = level;

                ret[j] = obj;
            }

            return ret;
        }

        /// <summary>
        /// Runs the query through Functions.ArrayQueryRows and turns the first column of each row
        /// into an id-only object at the given level. A null row set gives an empty array.
        /// </summary>
        public static T[] ArrayQuery<T>( SqlCommand selectCommand, AccessLevel level, bool exclConnection ) where T : PersistentInformation, new()
        {
            T[] ret = new T[0];

            DataRowCollection data = Functions.ArrayQueryRows( selectCommand, exclConnection );
            if ( data != null )
            {
                ret = new T[data.Count];

                for ( int i = 0; i < data.Count; ++i )
                {
                    DataRow row = data[i];

                    ret[i] = new T();

                    try
                    {
                        // Only the first column is read, so the query must select the id first.
                        ret[i].Id = Convert.ToInt32( row[0].ToString() );
                    }
                    catch ( FormatException )
                    {
                        throw new FormatException( row[0] + " is not a valid id string" );
                    }
                    ret[i].accessLevel = level;
                }
            }
            return ret;
        }

        /// <summary>
        /// Each call returns a new, unopened connection, and the caller must open and close it.
        /// </summary>
        protected static SqlConnection NewConnection()
        {
            return new SqlConnection( Functions.ConnectionString );
        }
        #endregion
    }
}
