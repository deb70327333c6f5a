/*
 * Small helpers around the host program: its assembly name, a minutes:seconds format, and a shared
 * documents folder named after the host. The folder path relies on GetMainAssemblyName and falls
 * back to the common documents folder itself when there is no entry assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace SWTOOLS
{
    public static class swtools
    {
        // AssemblyName des Host-Programms (Entry-Assembly), null wenn es keines gibt
        public static AssemblyName GetMainAssemblyName()
        {
            Assembly MainAssembly = Assembly.GetEntryAssembly();
            return (MainAssembly == null) ? null : MainAssembly.GetName();
        }

        // Sekunden als Minuten:Sekunden, z.B. 640 -> "10:40"
        public static string SekToMinSek(uint Sekunden)
        {
            // Integer division gives the minutes and the remainder is padded to two digits: 65 ->
            // "1:05"; minutes are not capped, so 3600 -> "60:00".
            return String.Format("{0}:{1:00}", Sekunden / 60, Sekunden % 60);
        }

        // Gemeinsame Dokumente\<Host-Programm>\ (mit Trennzeichen am Ende)
        public static string GetCommonDocumentsDirForThisApplication()
        {
            AssemblyName AN = GetMainAssemblyName();
            string Dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            if (AN != null) Dir = Path.Combine(Dir, AN.Name);
            return Dir + Path.DirectorySeparatorChar;
        }
    }
}
