namespace GenevaBrandVersion {


	class brand {
		public const string LANTARIO_VER_COMPANYNAME = "Lantario Software";
		public const string LANTARIO_VER_FILEDESCRIPTION = "Lantario Software Application";
		public const string LANTARIO_VER_INTERNALNAME = "Lantario Software";
		public const string LANTARIO_VER_PRODUCTNAME = "Lantario Software";
		public const string LANTARIO_VER_LEGALCOPYRIGHT = "Copyright ©  Lantario UK Limited. All rights reserved.";
	}
	class version {
		public const string LANTARIO_VER_BUILD = "-514";
		/// <summary>
		/// Major, minor, revision and build joined with commas; LANTARIO_VER_PRODUCTVERSION holds
		/// the same text.
		/// </summary>
		public const string LANTARIO_VER_FILEVERSION = "2019,10,0,-514";
		public const string LANTARIO_VER_MAJOR = "2019";
		public const string LANTARIO_VER_MINOR = "10";
		public const string LANTARIO_VER_REVISION = "0";
		/// <summary>
		/// The leading space lets it be appended straight after a version string.
		/// </summary>
		public const string LANTARIO_VER_EXTRA = " Alpha";
		public const string LANTARIO_VER_CHANGESETID = "704451";
		public const string LANTARIO_VER_PRODUCTVERSION = "2019,10,0,-514";
		public const string LANTARIO_VER_COMMENTS = "Built on buildhost.example at 23/08/2018 using changeset 704451";
		/// <summary>
		/// The same four parts as the file version, separated by dots instead of commas.
		/// </summary>
		public const string LANTARIO_VER_FULL = "2019.10.0.-514";
		/// <summary>
		/// Check year and month hold -1; nothing in this project reads them.
		/// </summary>
		public const int LANTARIO_VER_CHK_YEAR = -1;
		public const int LANTARIO_VER_CHK_MONTH = -1;
		public const int LANTARIO_VER_PRE_RELEASE = 0;
		public const string LANTARIO_VER_ORIGINALFILENAME = "";
		public const string LANTARIO_VER_PRODUCTVERSION_FRIENDLY = "2019 R1";
		/// <summary>
		/// The friendly release label with its space removed.
		/// </summary>
		public const string LANTARIO_VER_PRODUCTVERSION_NOSPACE = "2019R1";
		/// <summary>
		/// Major, minor and revision only, without the build part.
		/// </summary>
		public const string LANTARIO_VER_ASSEMBLY_PRODUCTVERSION = "2019.10.0";
	}
}
