/*
 * Immutable record pairing a library group's name and path with its read-only item list.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Elrotia.Domain.Models;
using Microsoft.Win32;

namespace Elrotia.Data;

public sealed record LibraryGroup(string Name, string Path, IReadOnlyList<LibraryItem> Items);
