/*
 * Enums that describe implicit use, collection access and assertion conditions, most of them as
 * combinable bit flags.
 */
using System;

// ReSharper disable once CheckNamespace
namespace GoogleParser.Properties
{
	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// Default is the three low bits together: 1 | 2 | 4 = 7.
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
		Access = 1,
		Assign = 2,
		InstantiatedWithFixedConstructorSignature = 4,
		InstantiatedNoFixedConstructorSignature = 8,
	}

	[Flags]
	public enum ImplicitUseTargetFlags
	{
		Default = Itself,
		Itself = 1,
		Members = 2,
		/// <summary>
		/// WithMembers is Itself and Members together: 1 | 2 = 3.
		/// </summary>
		WithMembers = Itself | Members
	}

	[Flags]
	public enum CollectionAccessType
	{
		None = 0,
		Read = 1,
		ModifyExistingContent = 2,
		/// <summary>
		/// UpdatedContent is 6, so it holds the ModifyExistingContent bit (2) plus bit 4.
		/// </summary>
		UpdatedContent = 6
	}

	/// <summary>
	/// Specify assertion condition type.
	/// </summary>
	public enum AssertionConditionType
	{
		/// <summary>Specify that expression is true.</summary>
		IS_TRUE = 0,
		/// <summary>Specify that expression is false.</summary>
		IS_FALSE = 1,
		/// <summary>Specify that expression is null.</summary>
		IS_NULL = 2,
		/// <summary>Specify that expression is not null.</summary>
		IS_NOT_NULL = 3
	}
}
