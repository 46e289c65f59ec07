/*
 * Stand-in for ActiveSync's rapi.dll. Built as librapi.so beside libwin32.so, its presence is
 * what LoadLibrary("rapi.dll") (NoteListView.CheckCanSync) finds: ActiveSync is "installed".
 * It holds nothing; the device work itself is done by the C# code in stubs/OpenNETCF.
 */
