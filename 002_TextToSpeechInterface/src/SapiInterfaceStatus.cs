/*
 * Names each step of a SAPI speech-to-file run with a negative failure code; zero means success
 * and one means the requested voice was not found.
 */
using SpeechLib;
using System.Security;
using System.Runtime.ExceptionServices;

/// <summary>
/// Error statuses returned by the SAPI interface.
/// </summary>
enum SapiInterfaceStatus: int {
    Error_SetVoice = -11,
    Error_NextVoice = -10,
    Error_EnumVoices = -9,
    Error_Other = -8,
    Error_SetOutput = -7,
    Error_BindToFile = -6,
    Error_AssignFormat = -5,
    Error_SetVolume = -4,
    Error_SetRate = -3,
    Error_Speak = -2,
    Error_CoCreateInstance = -1,
    Success_UsedDefaultVoice = 1,
    Success = 0,
}
