/*
 * Stores one LibraryData object as indented JSON in a single file, by default under a GALRENIA
 * folder in local application data. Load returns an empty object when the file is missing and
 * wraps parse errors in InvalidDataException. Save writes through a temporary file. Export and
 * ImportBackup use the same options on paths the caller chooses.
 */
using Galrenia.Core.Models;
using System.Text.Json;

namespace Galrenia.Core.Services;

/// <summary>
/// Gemeinsame Anwendungs-Datenstore.
/// </summary>
public sealed class LibraryDataStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public LibraryDataStore(string? filePath = null)
    {
        FilePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GALRENIA",
            "babsydaten.json");
    }

    public string FilePath { get; }

    public LibraryData Load()
    {
        if (!File.Exists(FilePath))
        {
            return new LibraryData();
        }

        try
        {
            // A file holding only the JSON literal null deserializes to null, so it also yields an
            // empty object.
            return JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(FilePath), JsonOptions) ?? new LibraryData();
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped; I/O exceptions reach the caller unchanged.
            throw new InvalidDataException("Die GALRENIA-Datendatei ist beschädigt: " + FilePath, ex);
        }
    }

    public void Save(LibraryData data)
    {
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing the sibling .tmp file first means a failed write leaves the existing data file
        // untouched until the move replaces it.
        string tempPath = FilePath + ".tmp";
        string json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, FilePath, overwrite: true);
    }

    public void Export(string destination, LibraryData data)
    {
        string json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(destination, json);
    }

    public LibraryData ImportBackup(string source)
    {
        // Unlike Load, parse errors are not wrapped here. Only a null result becomes
        // InvalidDataException.
        return JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(source), JsonOptions)
            ?? throw new InvalidDataException("Die Sicherungsdatei enthält keine gültigen GALRENIA-Daten.");
    }
}
