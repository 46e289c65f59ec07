using Microsoft.Win32;

namespace OpenNETCF.Desktop.Communication
{
	/// <summary>
	/// Provides CERegistryKey objects that represent the root
	/// Windows CE registry keys.  These are virtuals that provide
	/// transparent access to your CE device's registry through
	/// the Microsoft CEOleClient API.  NOTE: you are responsible
	/// for disposing the returned objects after you are finished
	/// with them.
	/// </summary>
	public sealed class CERegistry
	{
		public CERegistry() { }

		/// <summary>
		/// HKEY_LOCAL_MACHINE virtual key.
		/// </summary>
		public static readonly CERegistryKey LocalMachine = 
			new CERegistryKey(unchecked((uint)RegistryHive.LocalMachine), 
			@"\HKEY_LOCAL_MACHINE", true, true);

		/// <summary>
		/// HKEY_CURRENT_USER virtual key.
		/// </summary>
		public static readonly CERegistryKey CurrentUser =
			new CERegistryKey(unchecked((uint)RegistryHive.CurrentUser),
			@"\HKEY_CURRENT_USER", true, true);

		/// <summary>
		/// HKEY_CLASSES_ROOT virtual key.
		/// </summary>
		public static readonly CERegistryKey ClassesRoot =
			new CERegistryKey(unchecked((uint)RegistryHive.ClassesRoot), 
			@"\HKEY_CLASSES_ROOT", true, true);

		/// <summary>
		/// HKEY_USERS virtual key.
		/// </summary>
		public static readonly CERegistryKey Users =
			new CERegistryKey(unchecked((uint)RegistryHive.Users), 
			@"\HKEY_USERS", true, true);
	}
}
