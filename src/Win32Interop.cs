/*
 * P/Invoke declarations for Windows device setup: setupapi for device enumeration, registry
 * properties and class-installer calls, newdev and DIFxAPI for driver installation and logging,
 * shlwapi for a server check, and CfgMgr32 for a device's parent. In setupapi, a handle from
 * SetupDiGetClassDevs is walked with SetupDiEnumDeviceInfo using an SP_DEVINFO_DATA from Empty,
 * and is released with SetupDiDestroyDeviceInfoList. A property change is applied by setting
 * SP_PROPCHANGE_PARAMS through SetupDiSetClassInstallParams and then calling
 * SetupDiCallClassInstaller with DI_PROPERTIES_CHANGE.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static ChipsetInstaller.Win32Interop;
namespace ChipsetInstaller {
	internal class Win32Interop
	{
		public class Shlwapi
		{
			private const int OS_ANYSERVER = 29;

			/// <summary>
			/// Calls IsOS on every read; the result is not cached.
			/// </summary>
			public static bool IsWindowsServer => IsOS(OS_ANYSERVER);
		}
		/// <summary>
		/// Sequential layout that must match the native structure, because setupapi checks cbSize
		/// before writing into it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct SP_DEVINFO_DATA
		{
			public int cbSize;
			public Guid ClassGuid;
			public int DevInst;
			public UIntPtr Reserved;

			public static SP_DEVINFO_DATA Empty() {
				SP_DEVINFO_DATA instance = new SP_DEVINFO_DATA();
				// On a 64-bit process this is 4 + 16 + 4 + 8 = 32 bytes with Reserved aligned to
				// 8; on a 32-bit process it is 4 + 16 + 4 + 4 = 28.
				instance.cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>(instance);
				instance.ClassGuid = Guid.Empty;
				instance.DevInst = 0;
				instance.Reserved = UIntPtr.Zero;
				return instance;
			}
		}
		/// <summary>
		/// Name lookup inside Win32Interop finds this nested class first, so
		/// SetupDiSetClassInstallParams takes this type. As a class it is marshalled by pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal class SP_PROPCHANGE_PARAMS
		{
			private int cbSize;
			private uint InstallFunction;
			public int StateChange;
			public int Scope;
			public int HwProfile;

			public static SP_PROPCHANGE_PARAMS Empty() {
				SP_PROPCHANGE_PARAMS instance = new SP_PROPCHANGE_PARAMS(); 
						// 4 + 4 = 8 bytes, the size of the header only, not of the whole object.
						instance.cbSize = Marshal.SizeOf<int>(instance.cbSize) 
										+ Marshal.SizeOf<uint>(instance.InstallFunction);
						instance.InstallFunction = (uint)DI_FUNCTION.DI_PROPERTIES_CHANGE;
						instance.StateChange = 0;
						instance.Scope = 0;
						instance.HwProfile = 0;
			   return instance;
			}
		}

		#region Extern methods
		[DllImport("setupapi.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator, IntPtr hwndParent, int Flags);

		/// <summary>
		/// MemberIndex counts up from 0; the call returns false once the index passes the last
		/// device.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

		[DllImport("setupapi.dll")]
		internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// The buffer is raw memory. The usual pattern is a first call with a zero size to read
		/// RequiredSize, then a second call with a buffer of that size.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
			uint Property, out uint PropertyRegDataType, IntPtr PropertyBuffer, int PropertyBufferSize, out uint RequiredSize);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiSetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
			uint Property, IntPtr PropertyBuffer, int PropertyBufferSize);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, SP_PROPCHANGE_PARAMS ClassInstallParams, int ClassInstallParamsSize);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiChangeState(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

		[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

		[DllImport("NewDev.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, [MarshalAs(UnmanagedType.LPTStr)] string HardwareId,
			[MarshalAs(UnmanagedType.LPTStr)] string FullInfPath, int InstallFlags, out bool bRebootRequired);

		/// <summary>
		/// Returns a Win32 error code, with 0 meaning success.
		/// </summary>
		[DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
			int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

		[DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern int DriverPackageGetPath([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
			StringBuilder pDestInfPath, out int pNumOfChars);

		/// <summary>
		/// The delegate must stay referenced for as long as DIFxAPI may call it, because the native
		/// side holds only a thunk and does not keep the delegate alive.
		/// </summary>
		[DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int DIFXAPISetLogCallback(DifxAPICallback LogCallback, IntPtr CallbackContext);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto, SetLastError = true)]
		public delegate void DifxAPICallback(DifxApiLog eventType, int errorCode,
			[MarshalAs(UnmanagedType.LPTStr)] string eventDescription, IntPtr callbackContext);

		//https://stackoverflow.com/questions/2819934/detect-windows-version-in-net/4591150#4591150
		[DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
		private static extern bool IsOS(int os);

		/// <summary>
		/// Returns a CONFIGRET code, with 0 meaning success, and writes the parent's device
		/// instance into parentDevInst.
		/// </summary>
		[DllImport("CfgMgr32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern uint CM_Get_Parent(ref int parentDevInst, int DevInst, uint flags);
		#endregion
	}
}
