using System.Text.RegularExpressions;

namespace MIREBEX.Agent;
/// <summary>Deletes that move on past a file that is in use, and report what they could not remove.</summary>
internal static class SafeDelete
{
   /// <summary>Out of the way for now. Named so a folder we emptied can be recognised when we look again.</summary>
   internal const string AwaySuffix = ".talvevo";

   /// <summary>How many deletes run at the same time, this thread included.</summary>
   internal static readonly int AtOnce = Math.Clamp(Environment.ProcessorCount, 2, 8);

   /// <summary>How many of the paths that were left a result names.</summary>
   private const int PathsKept = 20;

   /// <remarks>
   ///   Each one goes to a free helper, or runs on this thread when none is free. The results are added up once all
   ///   of them are done.
   /// </remarks>
   private static Result InTurn(int count, Func<int, Result> one, Helpers helpers)
   {
      // Each entry writes only its own slot, so no lock is needed. The sum below follows entry
      // order, not finishing order.
      Result[] results = new Result[count];
      List<Task> handed = [ ];

      for ( int taking = 0; taking < count; taking++ )
      {
         // The for variable is one variable for the whole loop. Each task needs its own copy of
         // the index, or it could read a later value.
         int at = taking;

         // When no helper is free the work runs here, so a nested folder never waits for one. The
         // helpers are shared down the whole tree, which keeps the threads at work within AtOnce.
         if ( helpers.TryTake())
         {
            handed.Add(Task.Run(() =>
            {
               try
               {
                  results[at] = one(at);
               }
               finally
               {
                  // The helper is given back even when the delete throws. Otherwise the free count
                  // would shrink for the rest of the run.
                  helpers.Give();
               }
            }));
         }
         else
         {
            results[at] = one(at);
         }
      }

      Task.WaitAll(handed);

      Result found = new(0, 0);

      foreach ( Result result in results )
      {
         found = found.Add(result);
      }

      return found;
   }

   /// <summary>Several files and folders, and what was in each of them.</summary>
   /// <remarks>
   ///   <paramref name="stillGoes"/> is asked just before each one, and one it turns down is left alone. With
   ///   <paramref name="whole"/> a folder is put out of the way first, as <see cref="Away(string)"/> does.
   /// </remarks>
   public static Result Each(IReadOnlyList<string> paths, Func<string, bool>? stillGoes = null, bool whole = false)
   {
      // This is one fewer than AtOnce, since the calling thread works too: with 8 processors, 7
      // helpers and this thread.
      Helpers helpers = new(AtOnce - 1);

      return InTurn
      (     paths.Count, at =>
            {
               // A null stillGoes gives null here, which is not false, so every path goes.
               if ( stillGoes?.Invoke(paths[at]) == false )
               {
                  return new Result(0, 0);
               }

               Result one = System.IO.File.Exists(paths[at])
                  ? File(paths[at])
                  : whole
                     ? Away(paths[at], helpers)
                     : Tree(paths[at], false, helpers);

               // A path that was already missing leaves nothing, so it counts as gone.
               if ( one.Left is not 0 || one.Held is not 0 )
               {
                  return one;
               }

               return one with { Gone = 1 };
            }
            , helpers
      );
   }

   /// <summary>
   ///   Puts a whole folder out of the way and empties it there. A folder that cannot be moved counts as held, and one
   ///   that cannot be emptied is put back under its own name.
   /// </summary>
   public static Result Away(string folder) => Away(folder, new(AtOnce - 1));

   private static Result Away(string folder, Helpers helpers)
   {
      // If a folder by this name already exists the move fails, and the folder counts as held.
      string stowed = folder + AwaySuffix;

      try
      {
         Directory.Move(folder, stowed);
      }
      catch ( DirectoryNotFoundException )
      {
         return new Result(0, 0);
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         return new Result(0, 0, Held: 1);
      }

      Result held = Tree(stowed, false, helpers);

      if ( held.Left > 0 )
      {
         try
         {
            // If the name cannot be restored, what remains stays under the away name and is still
            // reported as left.
            Directory.Move(stowed, folder);
         }
         catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
         {
         }
      }

      return held;
   }

   public static Result File(string path) => File(new FileInfo(Extended(path)));

   /// <summary>Clears a read-only flag first, which would otherwise stop the delete.</summary>
   private static Result File(FileInfo f)
   {
      try
      {
         if ( !f.Exists )
         {
            return new Result(0, 0);
         }

         // A link frees nothing of its own, so it counts as no bytes.
         long size = (f.Attributes & FileAttributes.ReparsePoint) is 0 ? f.Length : 0;

         if ( f.IsReadOnly )
         {
            f.IsReadOnly = false;
         }

         f.Delete();
         return new Result(size, 0);
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         return Result.Failed(f.FullName, ex);
      }
   }

   public static Result Tree(string path, bool keepRoot = false) => Tree(path, keepRoot, new(AtOnce - 1));

   private static Result Tree(string path, bool keepRoot, Helpers helpers)
   {
      // The check is on the ordinary form, where a root such as C:\ has no parent. It throws
      // rather than returning a result, so it is not caught here and passes out to the caller.
      if ( new DirectoryInfo(Plain(path)).Parent is null )
      {
         throw new InvalidOperationException("Refusing to delete a drive root");
      }

      DirectoryInfo dir = new(Extended(path));

      if ( !dir.Exists )
      {
         return new Result(0, 0);
      }

      // The link itself is removed, and what it points at is never touched.
      if ( (dir.Attributes & FileAttributes.ReparsePoint) is not 0 )
      {
         return RemoveLink(dir);
      }

      // If the folder cannot be listed at all, that is reported rather than reported as empty and gone.
      List<FileSystemInfo> entries;

      try
      {
         // The default options skip hidden and system entries, and ignoring inaccessible ones
         // would hide errors. The whole list is taken before anything is deleted.
         entries = [ .. dir.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None }) ];
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         return Result.Failed(dir.FullName, ex);

      }

      // Linked folders are removed as links and never entered.
      Result cleared = InTurn
      (     entries.Count
            , i => entries[i] switch
               {
                  DirectoryInfo d when (d.Attributes & FileAttributes.ReparsePoint) is not 0 => RemoveLink(d),
                  DirectoryInfo d => Tree(d.FullName, false, helpers),
                  FileInfo f => File(f),
                  { } other => File(other.FullName)
               }
            , helpers
      );

      // Only once what is in it is gone.
      if ( !keepRoot && cleared.Left is 0 )
      {
         try
         {
            // A read-only flag on the folder would stop the delete. Anything added since the
            // listing makes the delete fail, and it is reported as left.
            if ( (dir.Attributes & FileAttributes.ReadOnly) is not 0 )
            {
               dir.Attributes &= ~FileAttributes.ReadOnly;
            }

            dir.Delete(false);
         }
         catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
         {
            cleared = cleared.Add(Result.Failed(dir.FullName, ex));
         }
      }

      return cleared;
   }

   private static Result RemoveLink(DirectoryInfo link)
   {
      try
      {
         link.Delete(false);
         return new Result(0, 0);
      }
      catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
      {
         return Result.Failed(link.FullName, ex);
      }
   }

   /// <summary>What a delete freed, what it left and why, and how many entries were held or gone.</summary>
   public readonly record struct Result(
         long Bytes
         , int Left
         , string? Reason = null
         , IReadOnlyList<string>? LeftPaths = null
         , int Held = 0
         , int Gone = 0
   ) : IEquatable<Result>
   {
      /// <summary>One entry that could not be removed, and why.</summary>
      public static Result Failed(string path, Exception e)
      {
         // The message without the quoted path in it, so the same failure reads the same for every path; the path is
         // kept on its own.
         return new( 0
                     , 1
                     , Regex.Replace(e.Message, @"\s*'[^']*'", "").Trim()
                     , [ Plain(path) ]
               );
      }

      public Result Add(Result other)
      {
         long bytes = Bytes + other.Bytes;
         int left = Left + other.Left;
         // The first reason met is kept.
         string? reason = Reason ?? other.Reason;
         // At most PathsKept names are kept, though Left counts them all: 15 names added to 10
         // keep 20.
         IReadOnlyList<string>? names = other.LeftPaths is { Count: > 0 } o
            ? LeftPaths is { Count: > 0 } mine
               ? mine.Count < PathsKept
                  ? [ .. mine.Concat(o).Take(PathsKept) ]
                  : mine
               : o
            : LeftPaths;

         return new(bytes, left, reason, names, Held + other.Held, Gone + other.Gone);
      }
   }

   /// <summary>The helpers that can be handed work, counted without a lock.</summary>
   private sealed class Helpers(int count)
   {
      private int free = count;

      /// <summary>Takes a helper if one is free, without waiting at all.</summary>
      public bool TryTake()
      {
         // This retries when another thread changed the count between the read and the exchange.
         // The count never goes below zero, and this returns false at once when it is zero.
         for ( int now = Volatile.Read(in this.free); now > 0; now = Volatile.Read(in this.free)) {

            if ( Interlocked.CompareExchange(ref this.free, now - 1, now) == now )
            {
               return true;
            }
         }

         return false;
      }

      public void Give() => Interlocked.Increment(ref this.free);
   }

   /// <summary>The extended-length form of the path, which is not held to the 260 character ceiling.</summary>
   internal static string Extended(string path)
   {
      if ( path.StartsWith(@"\\?\", StringComparison.Ordinal) )
      {
         return path;
      }

      string full = Path.GetFullPath(path);

      // A network path keeps its server part: \\server\share\a becomes \\?\UNC\server\share\a.
      return full.StartsWith(@"\\", StringComparison.Ordinal)
         ? @"\\?\UNC\" + full[2..]
         : @"\\?\" + full;
   }

   /// <summary>The path back into the ordinary form, for reporting.</summary>
   internal static string Plain(string path)
   {
      // This drops the eight characters of \\?\UNC\ and puts back the leading \\.
      if ( path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) )
         return @"\\" + path[8..];

      return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
   }
}
