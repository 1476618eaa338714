// net48 has two FILETIME types where .NET 6+ has one; the program means the COM one.
global using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
