/*
 * Holds compile-time string constants for the assembly's name, product, resource base and build
 * configuration, built from a shared prefix and AssemblyVersion's constants.
 */
using System.Security.Permissions;
using Infragistics.Shared;

internal class AssemblyRef
{
	#region  Resources

		#region  Common Resources

		/// <summary>
		/// Unlike the names below, this does not use AssemblyPrefix, so changing the prefix leaves
		/// it unchanged.
		/// </summary>
		public const string BaseResourceName = "Infragistics.Documents.Core.strings";

		#endregion // Common Resources
	#endregion  Resources

	#region  Assembly constants
		#region  Common Assembly Constants

		internal const string AssemblyPrefix = "Brarezo";

		/// <summary>
		/// Joined at compile time from the prefix and AssemblyVersion.MajorMinor, giving
		/// "Brarezo.Documents.Core.v11.2"; changing either constant changes this name.
		/// </summary>
		internal const string AssemblyName = AssemblyPrefix + ".Documents.Core.v" + AssemblyVersion.MajorMinor;
		internal const string AssemblyProduct = AssemblyPrefix + ".Documents.Core";

		internal const string AssemblyDescriptionBase = "Infragistics Document Core class library";

		#endregion // Common Assembly Constants

		#region  Context-Sensitive Help Parameterization

		internal const string Configuration = "Release";

	#endregion // Context-Sensitive Help Parameterization
	#endregion // Assembly constants

	#region Non-RC Strings

	// NOTE: These strings are not translated.

		#region Product Title

		internal const string ProductTitleSuffix = "";

		#endregion // Product Title

	#endregion // Non-RC Strings
}
