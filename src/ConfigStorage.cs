/*
 * Seeds a config folder with required files and moves files out of an older folder. Initialize
 * fills in only missing destinations. It prefers an existing copy from the candidate paths, falls
 * back to embedded text, and writes through a uniquely named temp file that is then moved into
 * place. ArchiveLegacy moves known legacy files into a timestamped backup folder and removes
 * legacy subfolders left empty. Candidates lists where a file may already exist, including earlier
 * names of renamed effect files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EpicLootCustomEffects;

internal static class ConfigStorage
{
   internal static void Initialize(string root,string legacy,IEnumerable<string> files,Func<string,string> embedded)
   {
      Directory.CreateDirectory(root);
      foreach(var file in files)
      {
         var destination=Path.Combine(root,file);
         // Existing files are never overwritten, so user edits survive.
         if(File.Exists(destination)) continue;
         Directory.CreateDirectory(Path.GetDirectoryName(destination));
         // The first existing path wins, in the order Candidates yields.
         var source=Candidates(root,legacy,file).FirstOrDefault(File.Exists);
         // Embedded text is written as UTF-8 without a byte-order mark.
         var bytes=source==null?new System.Text.UTF8Encoding(false).GetBytes(embedded(file)):File.ReadAllBytes(source);
         var temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
         // If the move fails, for example because the destination appeared in the meantime,
         // finally removes the leftover temp file.
         try { File.WriteAllBytes(temp,bytes); File.Move(temp,destination); }
         finally { if(File.Exists(temp)) File.Delete(temp); }
      }
   }

   internal static void ArchiveLegacy(string root,string legacy,IEnumerable<string> files)
   {
      var names=files.Concat(new[]{"Korean.json","English.json",
         "effects/CumulativeWounds.json","effects/VitalityAccumulation.json"}).Distinct().ToArray();
      // GUID avoids second-level collisions across concurrent/rapid restarts.
      var archive=Path.Combine(root,Path.Combine("migration-backup", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)));
      foreach(var relative in names)
      {
         var source=Path.Combine(legacy,relative);
         if(!File.Exists(source)) continue;
         var destination=Path.Combine(archive,relative);
         // Files are moved, not copied, so each archived file leaves the legacy folder.
         Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Move(source,destination);
      }
      // Only empty effects and localizations folders are deleted; any remaining file or subfolder
      // keeps its folder.
      foreach(var directory in new[]{Path.Combine(legacy,"effects"),Path.Combine(legacy,"localizations")})
         if(Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory);
   }

   private static IEnumerable<string> Candidates(string root,string legacy,string name)
   {
      // For localizations/X.json the order is root/X.json, legacy/localizations/X.json, then
      // legacy/X.json; the Eclipse and Awakening effect files also try their earlier names in
      // root, then in legacy.
      if(name.StartsWith("localizations/",StringComparison.Ordinal)) yield return Path.Combine(root,Path.GetFileName(name));
      yield return Path.Combine(legacy,name);
      if(name.StartsWith("localizations/",StringComparison.Ordinal)) yield return Path.Combine(legacy,Path.GetFileName(name));
      var oldName=name=="effects/Eclipse.json"?"effects/CumulativeWounds.json":name=="effects/Awakening.json"?"effects/VitalityAccumulation.json":null;
      if(oldName!=null) { yield return Path.Combine(root,oldName); yield return Path.Combine(legacy,oldName); }
   }
}
