/// <summary>
/// Holds the user-facing update failure messages as constants, each starting with its own error
/// code: 1 to 4 for Wi-Fi, JSON loading, already up to date and update failure, and 99 for anything
/// unknown.
/// </summary>
public class UpdateErrorMessages
{
    public const string WIFI_ERROR = "Error code: 1, Wifi connection error, please enter your WIFI info and pw again.";
    public const string JSON_ERROR = "Error code: 2, The JSON file could not be loaded, please try again.";
    public const string AlREADY_UPDATED_ERROR = "Error code: 3, The firmware is already up to date.";
    public const string OTA_ERROR = "Error code: 4, Something went wrong while updating, please try again.";

    public const string MOLLY_ERROR =
        "Error code: 99, An unknown errror occured while updating, please try again.";
}
