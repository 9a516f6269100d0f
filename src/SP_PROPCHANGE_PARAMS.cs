/*
 * Managed layout of the setupapi property-change parameters: an 8-byte class-install header
 * (cbSize and InstallFunction, 4 + 4) followed by state, scope and hardware profile. Empty presets
 * the header, leaving callers to fill only the public fields.
 */
using System.Runtime.InteropServices;

namespace ChipsetInstaller {
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal class SP_PROPCHANGE_PARAMS
	{
		private int cbSize;
		private uint InstallFunction;
		public int StateChange;
		public int Scope;
		public int HwProfile;

		public static SP_PROPCHANGE_PARAMS Empty()
		{
			SP_PROPCHANGE_PARAMS instance = new SP_PROPCHANGE_PARAMS(); 
					instance.cbSize = Marshal.SizeOf<int>(instance.cbSize) 
									+ Marshal.SizeOf<uint>(instance.InstallFunction);
					instance.InstallFunction = (uint)DI_FUNCTION.DI_PROPERTIES_CHANGE;
					instance.StateChange = 0;
					instance.Scope = 0;
					instance.HwProfile = 0;
			   return instance;
			}
		}
	}
