/// <summary>
/// Returning false tells the driver library to unload.
/// </summary>
public delegate bool mPCH341_NOTIFY_ROUTINE(uint iEventStatus);  // Notify callback program The return value is False, Notify CH341DriverDLL To Unload();
