/*
 * Integer codes with the values of the matching setupapi and DIFxAPI constants: DIFxAPI log event
 * kinds, device state changes, change scopes and the property-change install function.
 */
namespace ChipsetInstaller {
	enum DifxApiLog : int
	{
		Success = 0,
		Info = 1,
		Warning = 2,
		Error = 3,
	}
	enum DICS_DEVICE_STATE : int
	{
		DICS_ENABLE = 1,
		DICS_DISABLE = 2,
		DICS_PROPCHANGE = 3,
		DICS_START = 4,
		DICS_STOP = 5
	}
	enum DICS_CHANGE_SCOPE : int
	{
		DICS_FLAG_GLOBAL = 0x00000001,
		DICS_FLAG_CONFIGSPECIFIC = 0x00000002,
		DICS_FLAG_CONFIGGENERAL = 0x00000004,
	}
	enum DI_FUNCTION : uint
	{
		DI_PROPERTIES_CHANGE = 0x00000012
	}
}
