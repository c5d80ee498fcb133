using System;

namespace Infragistics.Shared
{
	#region AssemblyVersion

	/// <summary>
	/// Contains assembly version information for the assembly being used at run-time.
	/// </summary>
	internal sealed class AssemblyVersion
	{
		#region Constructors

		/// <summary>
		/// The private constructor keeps this class from being instantiated, so it serves only as a
		/// holder for compile-time constants. Because these are const, callers embed the values at
		/// compile time and must be rebuilt to see a change.
		/// </summary>
		private AssemblyVersion() { }

		#endregion // Constructors

		#region Constants

		// Internal constants that can be accessed from anywhere

		/// <summary>
		/// Returns the version MajorMinor calculated for this assembly as a <see cref="System.String"/>.
		/// </summary>
		public const string MajorMinor = "11.2";
		/// <summary>
		/// Returns the version Build calculated for this assembly as a <see cref="System.String"/>.
		/// </summary>
		public const string Build = "20112";
		/// <summary>
		/// Returns the version Revision calculated for this assembly as a <see cref="System.String"/>.
		/// </summary>
		public const string Revision = "2135";
		/// <summary>
		/// Returns the version of this assembly.
		/// </summary>
		public const string Version = MajorMinor + "." + Build + "." + Revision;

		/// <summary>
		/// Returns the name used for the ToolBoxBitmap folder of this assembly as a <see cref="System.String"/>.
		/// </summary>
		public const string ToolBoxBitmapFolder = "ToolboxBitmaps.CLR2.";

		// Non-shared constants that should be available for other Utilities assemblies

		/// <summary>
		/// Returns the company name of this assembly (Infragistics) as a <see cref="System.String"/>.
		/// </summary>
		public const string CompanyName = "Infragistics Inc.";

		/// <summary>
		/// Returns the end year used for copyright information as a <see cref="System.String"/>.
		/// </summary>
		public const string EndCopyrightYear = "2011";
																
		/// <summary>
		/// The version of the satellite assemblies required for this build
		/// </summary>
		public const string SatelliteContractVersion = MajorMinor + ".0.0";

		/// <summary>
		/// Returns the build configuration of this assembly as a <see cref="System.String"/>.
		/// </summary>
		public const string Configuration = "Release";
		#endregion // Constants

	}

	#endregion // AssemblyVersion
}
