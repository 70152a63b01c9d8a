# Stand-in for the installer's setup script (installer/setup.ps1): the PowerShell stand-in only
# records that it was asked to run it with -Gui.
