/*
 * Immutable value holding a drawing library's name, path and built-in flag.
 */
using System.Text.Json;
using Elrotia.Domain.Models;

namespace Elrotia.Data;

public sealed record DrawingLibrary(string Name, string Path, bool BuiltIn);
