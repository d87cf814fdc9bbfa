using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using App.Text;
using Obvovio.Core.Licensing;

namespace LicenseStorage;

/// <summary>Ancien stockage de licence et module auquel il appartenait.</summary>
internal sealed class LegacyFolder(string path, string module)
{
    public string Path { get; } = path;
    public string Module { get; } = module;
}

/// <summary>
/// Licence locale partagee entre modules.
///
/// Un code principal, quelques autres codes et les licences hors-ligne
/// signees. Les codes restes dans les anciens emplacements sont repris
/// au premier appel de <see cref="MigrateLegacy"/>.
/// </summary>
internal static class LicenseStore
{
    /// <summary>Variable d'environnement du dossier licence commun.</summary>
    public const string FolderVariable = "OBVOVIO_LICENSE_DIR";

    /// <summary>Variables d'environnement qui designent le dossier licence, par priorite.</summary>
    private static readonly string[] FolderVariables =
    [
        StringTable.Text067(), StringTable.Text068(),
        StringTable.Text069(),
    ];

    private static readonly LegacyFolder[] NoLegacy = [];

    private static string _folder =
        FolderVariables
            .Select(name => Environment.GetEnvironmentVariable(name))
            .FirstOrDefault(value => !string.IsNullOrEmpty(value))
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.Text187());

    private static LegacyFolder[] _legacy =
        FolderVariables
            .Select(name => Environment.GetEnvironmentVariable(name))
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) is null
                ? [new LegacyFolder(Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                          , StringTable.Text065()), StringTable.Text058())
                    , new LegacyFolder(Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                          , StringTable.Text188()), StringTable.Text059())]
                : NoLegacy;
    private static bool _migrated;

    /// <summary>Nombre <b>d'autres</b> codes gardes, en plus du principal.</summary>
    public const int MaxOthers = 3;

    /// <summary>Dossier licence actif ; le changer oublie les anciens emplacements.</summary>
    public static string Folder
    {
        get => _folder;
        set
        {
            _folder = value;
            _legacy = NoLegacy;
            _migrated = false;
        }
    }

    /// <summary>Anciens emplacements, par priorite.</summary>
    public static LegacyFolder[] Legacy
    {
        get => _legacy;
        set
        {
            _legacy = value ?? NoLegacy;
            _migrated = false;
        }
    }

    /// <summary>Licence principale, la sienne.</summary>
    private static string KeyPath => Path.Combine(_folder, StringTable.Text189());

    /// <summary>Autres codes, un par ligne.</summary>
    private static string OthersPath => Path.Combine(_folder, StringTable.Text190());

    /// <summary>Licences hors-ligne signees (JSON).</summary>
    private static string OfflinePath => Path.Combine(_folder, StringTable.Text191());

    /// <summary>Chemin de la licence signee locale d'un module.</summary>
    public static string GetTicketPath(string module)
    {
        string key = Obvovio.Core.Licensing.LicenseModules.Norm(module);
        return Path.Combine(_folder, StringTable.Text192()
            + new string(key.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray())
            + StringTable.Text193());
    }

    /// <summary>Garde-fou : longueur bornee, de 8 a 64 caracteres.</summary>
    public static bool IsValidKey(string? key)
        => key is { Length: >= 8 and <= 64 };

    private static string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    /// <summary>Code principal, brut, sans le valider.</summary>
    public static string? MainRaw => ReadFile(KeyPath);

    /// <summary>Code principal, ou <b>null</b>.</summary>
    public static string? Main { get { var k = MainRaw; return k is not null && IsValidKey(k) ? k : null; } }

    /// <summary>Autres codes, dedoublonnes, dans leur ordre.</summary>
    public static List<string> Others
    {
        get
        {
            var list = new List<string>();
            string? main = Main;
            foreach (var line in (ReadFile(OthersPath) ?? StringTable.Text002()).Split('\n'))
            {
                string code = line.Trim();
                if (IsValidKey(code) && code != main && !list.Contains(code))
                    list.Add(code);
            }
            return list;
        }
    }

    /// <summary>Ecrit la liste des autres codes ; vide : supprime le fichier.</summary>
    private static void WriteOthers(IEnumerable<string> others)
    {
        List<string> keep = others.Where(IsValidKey).Distinct().Take(MaxOthers).ToList();
        if (keep.Count == 0) { DeleteFile(OthersPath); return; }
        WriteAtomic(OthersPath, string.Join(StringTable.Text194(), keep));
    }

    /// <summary>
    /// Ecriture atomique (temporaire + renommage) : une lecture concurrente
    /// ne doit jamais voir un fichier a moitie ecrit.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(_folder);
        string tmp = path + StringTable.Text053()
            + Guid.NewGuid().ToString(StringTable.Text145()).Substring(0, 8)
            + StringTable.Text195();
        File.WriteAllText(tmp, content);
        try
        {
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        catch
        {
            File.Copy(tmp, path, true);
            try { File.Delete(tmp); } catch { }
        }
    }

    private static void DeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Mutex nomme sur toute l'archive des licences. L'ecriture atomique
    /// protege chaque fichier pris seul, pas l'ensemble. Un abandon ou un
    /// delai depasse ne bloque rien.
    /// </summary>
    private static void WithLock(Action action)
    {
        Mutex? mutex = null;
        bool owned = false;
        try
        {
            try
            {
                mutex = new Mutex(false, StringTable.Text196());
                try { owned = mutex.WaitOne(3000); }
                catch (AbandonedMutexException) { owned = true; }
            }
            catch { }
            action();
        }
        finally
        {
            if (owned) try { mutex!.ReleaseMutex(); } catch { }
            mutex?.Dispose();
        }
    }

    /// <summary>
    /// Enregistre un code valide comme principal. L'ancien principal devient
    /// autre, devant les autres : rien n'est jamais retire a la main. Place
    /// limitee a <see cref="MaxOthers"/>.
    /// </summary>
    public static void SetMainKey(string key)
    {
        WithLock(() =>
        {
            string? old = Main;
            if (key == old)
            {
                return;
            }
            List<string> others = Others;
            WriteAtomic(KeyPath, key);
            others.Remove(key);
            if (old is not null)
            {
                others.Insert(0, old);
            }
            WriteOthers(others);
        });
    }

    /// <summary>
    /// Ecrit le principal et les autres <b>en un seul acte</b>, sous verrou,
    /// pour qu'aucune lecture ne voie une archive incoherente entre les deux.
    /// </summary>
    public static void SaveState(string? mainRaw, List<string> e)
    {
        WithLock(() =>
        {
            if (string.IsNullOrEmpty(mainRaw)) DeleteFile(KeyPath); else WriteAtomic(KeyPath, mainRaw);
            WriteOthers(e);
        });
    }

    /// <summary>Retire un autre code de la liste locale (pas le principal).</summary>
    public static void RemoveOther(string key)
    {
        WithLock(() =>
        {
            List<string> list = Others;
            if (list.Remove(key))
            {
                WriteOthers(list);
            }
        });
    }

    // ---- Hors-ligne ----

    /// <summary>Licence signee locale <b>d'un module</b>, telle qu'importee.</summary>
    public static SignedTicket? ReadSignedTicket(string module)
        => SignedTicket.ParseText(ReadFile(GetTicketPath(module)));

    /// <summary>Enregistre une licence signee pour son module (ecriture atomique).</summary>
    public static void WriteSignedTicket(string module, SignedTicket ticket)
        => WriteAtomic(GetTicketPath(module), JsonSerializer.Serialize(ticket.ToDictionary()));

    /// <summary>Toutes les licences hors-ligne signees, dans l'ordre.</summary>
    public static List<SignedTicket> ReadOfflineTickets() => ReadTickets(OfflinePath);

    /// <summary>Lecture tolerante d'un paquet hors-ligne (objet ou tableau).</summary>
    private static List<SignedTicket> ReadTickets(string path)
    {
        var list = new List<SignedTicket>();
        try
        {
            string? raw = ReadFile(path);
            if (raw is not { Length: > 0 })
                return list;
            using JsonDocument doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in root.EnumerateArray())
                {
                    SignedTicket? t = SignedTicket.Read(el);
                    if (t is not null)
                        list.Add(t);
                }
            }
            else
            {
                SignedTicket? t = SignedTicket.Read(root);
                if (t is not null)
                    list.Add(t);
            }
        }
        catch { }
        return list;
    }

    // ---- Migration ----

    /// <summary>
    /// Rapatrie les codes et licences des anciens emplacements, une seule fois.
    /// Un code trop long est remplace par la cle de la licence hors-ligne si
    /// celle-ci porte le poste courant. Les plus riches en modules passent devant.
    /// </summary>
    public static void MigrateLegacy(Func<SignedTicket, Obvovio.Core.Licensing.LicenseTicket?> read
        , string machine)
    {
        if (_migrated)
        {
            return;
        }

        _migrated = true;
        if (_legacy.Length == 0)
            return;

        WithLock(() =>
        {
            string? main = Main;
            List<string> others = Others;

            var found = new List<LicenseCandidate>();
            foreach (LegacyFolder old in _legacy)
            {
                if (!Directory.Exists(old.Path))
                {
                    continue;
                }
                string? own = ReadFile(Path.Combine(old.Path, StringTable.Text189()));
                SignedTicket? signedOwn = SignedTicket.ParseText(ReadFile(Path.Combine(old.Path, StringTable.Text333())));
                SignedTicket? signedOffline = ReadTickets(Path.Combine(old.Path, StringTable.Text191())).FirstOrDefault();
                Obvovio.Core.Licensing.LicenseTicket? ownTicket = signedOwn is null ? null : read(signedOwn);
                Obvovio.Core.Licensing.LicenseTicket? offTicket = signedOffline is null ? null : read(signedOffline);
                if (own is { Length: > 64 })
                    own = offTicket is not null && IsValidKey(offTicket.Key)
                        && string.Equals(offTicket.Machine, machine, StringComparison.OrdinalIgnoreCase)
                        ? offTicket.Key : null;
                if (!IsValidKey(own))
                    continue;
                var migrated = new LicenseCandidate { Key = own!, Folder = old };
                var codes = new List<string>();
                if (ownTicket is not null && ownTicket.Key == own)
                {
                    migrated.Ticket = signedOwn;
                    if (ownTicket.Status == StringTable.Text144())
                        codes.AddRange(Obvovio.Core.Licensing.LicenseModules.Of(ownTicket));
                }
                if (offTicket is not null && offTicket.Key == own)
                {
                    migrated.Offline = signedOffline;
                    if (offTicket.Status == StringTable.Text144())
                        codes.AddRange(Obvovio.Core.Licensing.LicenseModules.Of(offTicket));
                }
                if (codes.Count == 0)
                    codes.Add(Obvovio.Core.Licensing.LicenseModules.OfKey(own!));
                migrated.Modules = Obvovio.Core.Licensing.LicenseModules.Clean(codes).Count;
                found.Add(migrated);
            }

            bool changed = false;
            foreach (LicenseCandidate m in found.OrderByDescending(x => x.Modules))
            {
                if (m.Key == main || others.Contains(m.Key))
                    continue;
                if (main is null)
                {
                    WriteAtomic(KeyPath, m.Key);
                    main = m.Key;
                }
                else if (others.Count < MaxOthers)
                {
                    others.Add(m.Key);
                    changed = true;
                }
            }
            if (changed)
                WriteOthers(others);
            foreach (LicenseCandidate m in found)
            {
                if (m.Key != main && !others.Contains(m.Key))
                    continue; // place insuffisante
                if (m.Ticket is not null && !File.Exists(GetTicketPath(m.Folder.Module)))
                    WriteSignedTicket(m.Folder.Module, m.Ticket);
                if (m.Offline is not null)
                    SaveOfflineTicket(m.Offline, m.Key, read, replace: false);
            }
        });
    }

    /// <summary>Code trouve dans un ancien emplacement, avec ses licences.</summary>
    private sealed class LicenseCandidate
    {
        public LegacyFolder Folder = null!;
        public string Key = StringTable.Text002();
        public SignedTicket? Ticket;
        public SignedTicket? Offline;
        public int Modules;
    }

    /// <summary>
    /// Integre une licence signee au paquet hors-ligne, sous verrou. Sans
    /// <paramref name="replace"/>, une licence deja presente pour la cle est
    /// gardee ; sinon elle est remplacee, et les licences illisibles tombent.
    /// </summary>
    public static void SaveOfflineTicket(SignedTicket signed, string key,
        Func<SignedTicket, Obvovio.Core.Licensing.LicenseTicket?> read, bool replace = true)
    {
        WithLock(() =>
        {
            List<SignedTicket> list = ReadOfflineTickets();
            if (list.Any(t => read(t) is { } got && got.Key == key) && !replace)
                return;
            List<SignedTicket> keep = list.Where(t => read(t) is { } got && got.Key != key).ToList();
            keep.Add(signed);
            WriteAtomic(OfflinePath, JsonSerializer.Serialize(keep.Select(t => t.ToDictionary()).ToList()));
        });
    }
}
