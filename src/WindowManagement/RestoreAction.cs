/*
 * Names the restore choices: window manipulation, replug, or NA.
 */
namespace Evritra.Voice.ActionEngine.WindowManagement
{
    public enum RestoreAction
    {
        WindowManipulation = 0,
        Replug = 1,
        NA = 2,
    }
}
