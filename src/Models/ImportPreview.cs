/*
 * Holds one mapped speech record with the input's top-level field names and mapping warnings.
 */
using System.Collections.Generic;

namespace Dorvitix.Core.Models;

public sealed class ImportPreview
{
    public SpeechRecord Record { get; set; } = new();
    public List<string> SourceFields { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
