/*
 * The library of typical receivers (templates) that receivers are inserted from. System templates
 * ship embedded (typical_receivers.json) and are read only; the user's templates are kept in
 * typical_receivers.json under the module data folder, get the next free id when added, and are
 * rewritten on every change.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elrotia.Domain.Models;
using Obvovio.Core.Support;

namespace Elrotia.Domain.Models
{
    /// <summary>Типовой ЭП — шаблон, из которого вставляются приёмники.</summary>
    public sealed class TypicalReceiver
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public double PowerKw { get; set; }
        /// <summary>1 — однофазный, 3 — трёхфазный.</summary>
        public int Phase { get; set; } = 1;
        public double Cos { get; set; } = 0.85;
        public int CategoryId { get; set; }
        /// <summary>Коэффициент использования (производственные ЭП).</summary>
        public double? Ki { get; set; }
        public bool IsSystem { get; set; }

        /// <summary>Производственный ЭП: категория из отраслевых справочников (коды от 1000).</summary>
        [JsonIgnore]
        public bool IsIndustrial => CategoryId >= 1000;

        [JsonIgnore]
        public string DisplayName => $"{Name}, {PowerKw:0.###} кВт";

        public TypicalReceiver Clone() => (TypicalReceiver)MemberwiseClone();
    }
}

namespace Elrotia.Data
{
    public sealed class TypicalReceiverStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static TypicalReceiverStore Shared { get; } = new();

        private readonly string _path;
        private readonly List<TypicalReceiver> _system;
        private readonly List<TypicalReceiver> _user;

        public TypicalReceiverStore(string? dataDir = null)
        {
            _path = Path.Combine(dataDir ?? ModuleData.Folder, "typical_receivers.json");
            using (var s = typeof(TypicalReceiverStore).Assembly.GetManifestResourceStream("typical_receivers.json"))
                _system = s is null ? [] : JsonSerializer.Deserialize<List<TypicalReceiver>>(s) ?? [];
            _user = Load();
        }

        public IReadOnlyList<TypicalReceiver> All() => _system.Concat(_user).ToList();

        public TypicalReceiver Add(TypicalReceiver t)
        {
            t.Id = _system.Concat(_user).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
            _user.Add(t);
            Save();
            return t;
        }

        public void Update(TypicalReceiver t)
        {
            int i = _user.FindIndex(x => x.Id == t.Id);
            if (i < 0) return;
            _user[i] = t;
            Save();
        }

        public void Delete(int id)
        {
            if (_user.RemoveAll(x => x.Id == id) > 0) Save();
        }

        private List<TypicalReceiver> Load()
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<List<TypicalReceiver>>(File.ReadAllText(_path, Encoding.UTF8), JsonOptions) ?? []
                    : [];
            }
            catch { return []; }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_user, JsonOptions), new UTF8Encoding(false));
            }
            catch { /* ignore */ }
        }
    }
}
