using System.Collections.Frozen;
using System.Threading.Channels;
using DesktopHost.Files;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using MemberNotNullWhenAttribute = System.Diagnostics.CodeAnalysis.MemberNotNullWhenAttribute;
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;
using UnreachableException = System.Diagnostics.UnreachableException;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Moves, copies, renames, creates, and removes the items of the desktop folder view through the
/// desktop host's file tools, answering each refusal with a fixed code the caller tells apart
/// without parsing host wording.
/// </summary>
/// <remarks>
/// <para>
/// Every route names a folder-view item by its path. A transfer names its destination, the folder
/// the item goes into, and places it there under its own name unless that name is taken.
/// </para>
/// <para>
/// Deleting an item removes it permanently; trashing it places it in the Recycle Bin.
/// </para>
/// </remarks>
public static partial class ExplorerFileOperations
{
	/// <summary>
	/// The code a caller tells from the rest: the item to create at a path or rename to a child of
	/// its place is already there.
	/// </summary>
	public const string ItemExists = "item_exists";
	/// <summary>
	/// The code a caller tells from the rest: the folder being copied or moved is its own
	/// destination, itself or a folder inside it, and receives nothing.
	/// </summary>
	public const string ItemIntoItself = "item_into_itself";

	/// <summary>
	/// The code a caller tells from the rest: the item named by the request is not there.
	/// </summary>
	public const string ItemNotFound = "item_not_found";

	/// <summary>
	/// The code a caller tells from the rest: Windows denied access to the item.
	/// </summary>
	public const string ItemAccessDenied = "item_access_denied";

	/// <summary>
	/// The code a caller tells from the rest: another program is using the item.
	/// </summary>
	public const string ItemInUse = "item_in_use";

	/// <summary>
	/// The code a caller tells from the rest: the change would take more room than the disk has.
	/// </summary>
	public const string DiskFull = "disk_full";

	/// <summary>
	/// The code a caller tells from the rest: the Windows Recycle Bin cannot keep the item, so
	/// deleting it permanently is the owner's choice to make.
	/// </summary>
	public const string ItemNotRecyclable = "item_not_recyclable";

	private const string ExistsMessage = "An item with this name is already here.";

	internal static void Map(RouteGroupBuilder files)
	{
		// Run answers a null path, so create, delete, trash and rename report no new location.
		files.MapPost("/create-file", (FolderPathRequest? r, ILogger<FileOperationsLog> log) => Run(r?.Path, log, CreateFile));
		files.MapPost("/create-folder", (FolderPathRequest? r, ILogger<FileOperationsLog> log) => Run(r?.Path, log, CreateFolder));
		files.MapPost("/delete", (FolderPathRequest? r, ILogger<FileOperationsLog> log) => Run(r?.Path, log, path => Delete(path, log)));
		files.MapPost("/trash", (FolderPathRequest? r, ILogger<FileOperationsLog> log) => Run(r?.Path, log, path => Trash.Move(path)));
		files.MapPost("/rename", (RenameRequest? r, ILogger<FileOperationsLog> log) =>
			string.IsNullOrWhiteSpace(r?.NewPath) ? Invalid() : Run(r.Path, log, path => Rename(path, r.NewPath)));
		files.MapPost("/copy", (TransferRequest? r, ILogger<FileOperationsLog> log) =>
			string.IsNullOrWhiteSpace(r?.Destination) ? Invalid() : Placed(r.Path, log, path => Copy(path, r.Destination, r.Overwrite)));
		files.MapPost("/move", (TransferRequest? r, ILogger<FileOperationsLog> log) =>
			string.IsNullOrWhiteSpace(r?.Destination) ? Invalid() : Placed(r.Path, log, path => Move(path, r.Destination, r.Overwrite, log)));
	}

	internal static void CreateFile(string path)
	{
		// Checks folders too, so a folder already at the path answers item_exists as well.
		if (File.Exists(path) || Directory.Exists(path)) { throw Exists(); }
		// CreateNew is the atomic exists-or-create: anything already at the path fails it. The
		// recheck in the filter only turns that failure into the fixed code rather than the host's message.
		try { new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None).Dispose(); }
		catch (IOException) when (File.Exists(path)) { throw Exists(); }
	}

	internal static void CreateFolder(string path)
	{
		if (File.Exists(path) || Directory.Exists(path)) { throw Exists(); }
		// Trimming first makes "C:\a\b\" yield parent "C:\a", not "C:\a\b". A root has no parent
		// and answers item_not_found.
		var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
		if (parent is null || !Directory.Exists(parent))
		{
			throw new DirectoryNotFoundException("The folder to create it in is gone.");
		}
		// CreateDirectory would also create missing parents; the check above makes a vanished
		// parent answer item_not_found instead.
		Directory.CreateDirectory(path);
	}

	internal static void Rename(string path, string newPath)
	{
		// When newPath is the item's own path, the item itself occupies it, so the exists check is
		// skipped.
		var unchanged = VolumePath.Same(path, newPath);
		if (!unchanged && (File.Exists(newPath) || Directory.Exists(newPath))) { throw Exists(); }
		if (Directory.Exists(path))
		{
			Directory.Move(path, newPath);
			return;
		}
		if (File.Exists(path))
		{
			File.Move(path, newPath);
			return;
		}
		throw new FileNotFoundException("Nothing is at this path.");
	}

	internal static void Delete(string path, ILogger log)
	{
		// Folders are checked first, and their removal goes through FileRetry.
		if (Directory.Exists(path)) { FileRetry.DeleteDirectory(path, log); return; }
		if (File.Exists(path)) { FileRetry.DeleteFile(path, log); return; }
		throw new FileNotFoundException("Nothing is at this path.");
	}

	/// <summary>
	/// Copies the item into the destination, which the item and every folder inside it must not be.
	/// </summary>
	/// <returns>The path the copy was placed at.</returns>
	internal static string Copy(string path, string destination, bool overwrite)
	{
		var source = Existing(path);
		RefuseIntoItself(source, destination);
		// Trimming first matters: GetFileName("C:\x\folder\") is empty, while the trimmed path
		// gives "folder".
		var target = Path.Combine(destination, Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
		// The occupant is removed only when it is neither the source nor a folder holding the
		// source. Otherwise the copy takes a free "name (N)" name.
		if (overwrite && !VolumePath.Same(path, target) && !Holds(target, path)) { RemoveForReplace(target); }
		else { target = FreeName(target); }
		if (source is DirectoryInfo directory) { CopyDirectory(directory, target); }
		else { File.Copy(path, target); }
		return target;
	}

	/// <summary>
	/// Moves the item into the destination, which the item and every folder inside it must not be,
	/// replacing the item already under the destination's name when <paramref name="overwrite"/>
	/// says so.
	/// </summary>
	/// <returns>The path the item reached.</returns>
	internal static string Move(string path, string destination, bool overwrite, ILogger log)
	{
		var source = Existing(path);
		RefuseIntoItself(source, destination);
		var target = Path.Combine(destination, Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
		// Moving into the folder the item is already in changes nothing and answers its own path.
		if (VolumePath.Same(path, target)) { return target; }
		string? aside = null;
		if (overwrite && !Holds(target, path))
		{
			// The occupant is first renamed aside to a free name rather than deleted, so it can be
			// put back if the move fails.
			if (File.Exists(target) || Directory.Exists(target)) { aside = FreeName(target); Rename(target, aside); }
		}
		else { target = FreeName(target); }
		try
		{
			// Overwrite is false because the target was freed or chosen free above.
			if (source is FileInfo) { FileRetry.MoveFile(path, target, false, log); }
			else if (SameVolume(path, target)) { FileRetry.MoveDirectory(path, target, log); }
			else
			{
				// A folder cannot change volumes in one move; cross them by copy, and remove the
				// original only once the copy is whole.
				CopyDirectory((DirectoryInfo)source, target);
				FileRetry.DeleteDirectory(path, log);
			}
		}
		catch when (aside is not null && !File.Exists(target) && !Directory.Exists(target))
		{
			Rename(aside, target);
			throw;
		}
		// The set-aside occupant is removed only after the move has succeeded.
		if (aside is not null) { RemoveForReplace(aside); }
		return target;
	}

	/// <summary>
	/// Refuses a destination the source is the same path as or is a folder inside, so an item is
	/// never nested into itself or into what it already occupies.
	/// </summary>
	/// <exception cref="FolderIntoItselfException">
	/// <paramref name="destination"/> is the source, or the source's own descendant.
	/// </exception>
	private static void RefuseIntoItself(FileSystemInfo source, string destination)
	{
		if (source is not DirectoryInfo directory) { return; }
		// Both paths are made full and trimmed, so "C:\a\" and "C:\a" compare as the same folder.
		var source1 = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.FullName));
		var destination1 = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
		if (VolumePath.Same(source1, destination1) || VolumePath.IsUnder(destination1, source1))
		{
			throw new FolderIntoItselfException();
		}
	}

	/// <summary>
	/// The file or folder at the path, whichever exists.
	/// </summary>
	/// <exception cref="FileNotFoundException">Nothing is at the path.</exception>
	private static FileSystemInfo Existing(string path)
	{
		if (Directory.Exists(path)) { return new DirectoryInfo(path); }
		if (File.Exists(path)) { return new FileInfo(path); }
		throw new FileNotFoundException("Nothing is at this path.");
	}

	/// <summary>
	/// Removes the file or folder at the target that the source replaces.
	/// </summary>
	/// <remarks>
	/// A plain remove, a folder with everything in it.
	/// </remarks>
	private static void RemoveForReplace(string target)
	{
		if (Directory.Exists(target)) { Directory.Delete(target, recursive: true); return; }
		if (File.Exists(target)) { File.Delete(target); }
	}

	/// <summary>
	/// The path itself when nothing is at it, else the first free one of "<c>name (1)</c>",
	/// "<c>name (2)</c>", and so on.
	/// </summary>
	internal static string FreeName(string target)
	{
		if (!File.Exists(target) && !Directory.Exists(target)) { return target; }
		var folder = Path.GetDirectoryName(target)!;
		var name = Path.GetFileName(target);
		// Folders keep their whole name as the stem: folder "v1.2" becomes "v1.2 (1)", while file
		// "report.txt" becomes "report (1).txt".
		var extension = Directory.Exists(target) ? "" : Path.GetExtension(name);
		var stem = name[..^extension.Length];
		// Numbers count up from 1 until a name is free; there is no upper limit.
		for (var number = 1; ; number++)
		{
			var candidate = Path.Combine(folder, $"{stem} ({number}){extension}");
			if (!File.Exists(candidate) && !Directory.Exists(candidate)) { return candidate; }
		}
	}

	private static void CopyDirectory(DirectoryInfo source, string target)
	{
		Directory.CreateDirectory(target);
		foreach (var file in source.EnumerateFiles())
		{
			// The target folder was just created, so a clash here means something appeared there
			// meanwhile, and the copy fails rather than overwriting.
			file.CopyTo(Path.Combine(target, file.Name), overwrite: false);
		}
		foreach (var directory in source.EnumerateDirectories())
		{
			CopyDirectory(directory, Path.Combine(target, directory.Name));
		}
	}

	/// <summary>
	/// Roots are compared ignoring case, so "c:\" and "C:\" count as the same volume.
	/// </summary>
	private static bool SameVolume(string a, string b) =>
		string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)),
			StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// True when path lies under folder; both are made full and trimmed first.
	/// </summary>
	private static bool Holds(string folder, string path) =>
		VolumePath.IsUnder(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
			Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));

	/// <summary>
	/// The low 16 bits of 0x80070050 are 0x50, which Refusal maps to ItemExists. The fixed message
	/// is also matched as a fallback.
	/// </summary>
	private static IOException Exists() => new(ExistsMessage, unchecked((int)0x80070050));

	/// <summary>
	/// Runs one operation on the path and answers it as a placed item with no new path.
	/// </summary>
	private static IResult Run(string? path, ILogger log, Action<string> operation) =>
		Placed(path, log, p => { operation(p); return null; });

	/// <summary>
	/// The code, HTTP status, and fixed message for a refusal a caller can tell apart, or
	/// <c>null</c> for a failure the caller cannot name.
	/// </summary>
	/// <remarks>
	/// Every message is fixed and names no path.
	/// </remarks>
	internal static (int Status, string Code, string Message)? Refusal(Exception ex)
	{
		// Order matters. FileNotFound, DirectoryNotFound and FolderIntoItself all derive from
		// IOException, so they must come before the IOException case; NotRecyclable must also
		// precede the general TrashException case.
		switch (ex)
		{
			case FileNotFoundException or DirectoryNotFoundException:
				return (404, ItemNotFound, "The item is no longer there.");

			case TrashException { Reason: TrashReason.NotRecyclable }:
				return (409, ItemNotRecyclable,
					"The Recycle Bin can't keep this item. Delete it permanently instead if you want it gone.");

			case TrashException trash:
				// The inner cause is mapped recursively; a cause Refusal cannot name falls back to
				// access denied.
				return trash.InnerException is { } cause
					? (Refusal(cause) ?? (403, ItemAccessDenied, "Windows refused to move the item to the Recycle Bin."))
					: (403, ItemAccessDenied, "Windows refused to move the item to the Recycle Bin.");

			case UnauthorizedAccessException:
				return (403, ItemAccessDenied, "Windows denied access to the item.");

			case FolderIntoItselfException:
				return (409, ItemIntoItself, "A folder can't be copied or moved into itself.");

			case IOException io:
				// Only the low 16 bits are compared, so any facility or severity prefix is
				// ignored.
				return (io.HResult & 0xFFFF) switch
				{
					0x50 or 0xB7 => (409, ItemExists, ExistsMessage),
					0x20 or 0x21 => (409, ItemInUse, "Another program is using the item."),
					0x27 or 0x70 => (507, DiskFull, "The disk is full."),
					_ when io.Message == ExistsMessage => (409, ItemExists, ExistsMessage),
					_ => null,
				};

			default:
				return null;
		}
	}

	/// <summary>
	/// Logs one refused operation by code and exception type only; the path, the paths the
	/// exception can carry, and the exception chain stay out of the log.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Information, Message = "Explorer file operation refused: {Code} ({ExceptionType})")]
	private static partial void LogRefused(ILogger logger, string code, string exceptionType);

	/// <summary>
	/// Used for a blank path, new path or destination.
	/// </summary>
	private static IResult Invalid() => Results.BadRequest(
		new { error = "The request names no path.", code = "request_invalid" });
}

/// <summary>
/// Names the folder-view log category that the explorer file operations route uses.
/// </summary>
public sealed class FileOperationsLog;

/// <summary>
/// A request to rename the item at a path to the full path it should take.
/// </summary>
public sealed class RenameRequest
{
	/// <summary>
	/// The path of the item to rename.
	/// </summary>
	public string? Path { get; init; }

	/// <summary>
	/// The full path the item is renamed to; its file name is the new name, and its place is the
	/// folder the field's path belongs to.
	/// </summary>
	public string? NewPath { get; init; }
}

/// <summary>
/// A request to copy or move the item at a path into a folder.
/// </summary>
public sealed class TransferRequest
{
	/// <summary>
	/// The path of the item to copy or move.
	/// </summary>
	public string? Path { get; init; }

	/// <summary>
	/// The folder the item goes into; a blank value is refused before the filesystem is touched.
	/// </summary>
	public string? Destination { get; init; }

	/// <summary>
	/// Whether an item already under the destination's name is removed for the transfer; an occupied
	/// name is left alone and the item is placed under a free "<c>name (N)</c>" name otherwise.
	/// </summary>
	public bool Overwrite { get; init; }
}

/// <summary>
/// Marks a copy or move into its own folder or the folder's own subfolder, which the copy and
/// move routes refuse.
/// </summary>
internal sealed class FolderIntoItselfException() :
	IOException("A folder can't be copied or moved into itself.");
