using System;

namespace MideDex.UniConfig
{
    [Flags]
    enum CommandFlags
    {
        None = 0,
        SaveLocal = 1,
        UpdateHistory = 2,
        Validate = 4,
    }

    /// <summary>
    /// The values of the "Command-name" header. The commands that reach ClientController's
    /// default branch carry their flags in a CommandName attribute.
    /// </summary>
    enum Commands
    {
        None,
        New,
        DeleteFile,
        OpenUSB,
        OpenLog,
        OpenUSBLog,
        OpenFile,
        Import,
        ValidateRule,
        [CommandName("Save", CommandFlags.SaveLocal | CommandFlags.UpdateHistory)]
        Save,
        [CommandName("SaveAs", CommandFlags.SaveLocal | CommandFlags.UpdateHistory)]
        SaveAs,
        [CommandName("SaveUSB")]
        SaveUSB,
        [CommandName("Export", CommandFlags.SaveLocal)]
        Export,
        [CommandName("Validate", CommandFlags.Validate)]
        Validate,
        [CommandName("Generate")]
        Generate,
    }
}
