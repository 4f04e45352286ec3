namespace Dorvara.Utilities.Database {
	/// <summary>
	/// These options control how a field is written to the database:
	/// Always- writes the field no matter what it contains
	/// NotNull- writes the field only when the string isn't null or empty
	/// </summary>
	public enum WriteCondition {
		Always,
		/// <summary>
		/// Enum order sets the stored numbers: Always is 0, NotNull 1, Never 2. Reordering changes
		/// any persisted or compared values.
		/// </summary>
		NotNull,
		Never
	}

	public enum ParameterType {
		/// <summary>
		/// Parameter is an public field. Write condition cannot be specified.
		/// </summary>
		Field,
		/// <summary>
		/// Parameter is public field. Since the parameter is a struct, its fields will be written individually,
		/// not as a whole. Write condition is set to NotNull.
		/// </summary>
		ShallowField,
		/// <summary>
		/// Parameter is a property. Write condition cannot be specified.
		/// </summary>
		Property,
		/// <summary>
		/// Parameter is handled through the Serialize/Deserialize methods. Write condition can be specified.
		/// </summary>
		Custom
	}

	/// <summary>
	/// Unknown is 0 and so is the default for an unset ErrorCode.
	/// </summary>
	public enum ErrorCode {
		Unknown,
		AccessDenied,
		ObjectOperation,
		SessionExpired
	}

	public enum AccessLevel {
		/// <summary>
		/// The levels rise from None at 0 to System at 5; code comparing them numerically depends
		/// on this order.
		/// </summary>
		None = 0,
		Public,
		Shared,
		Private,
		Admin,
		System
	}
}
