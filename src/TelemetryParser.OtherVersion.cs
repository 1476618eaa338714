/*
 * Turns a raw miner API reply into a Miner record. Parse splits the text into named JSON replies,
 * redacts credentials through Sanitize and SafeText, and then re-reads the redacted copy so that
 * every later value comes from it. Section gathers rows by command name, and Pick and Num read the
 * first matching field. Rate, Temperatures and Boards derive hashrates, sensor readings and
 * per-board data. The results fill a metrics dictionary, flattened field maps and a FleetTelemetry
 * value, and all of them are handed to FleetTelemetryReader.Apply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Toolkit720;

public static class TelemetryParser {
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// The key is lowercased and stripped of every non-alphanumeric character first, so "API-Key"
    /// becomes "apikey". "password", "passwd", "secret" and "token" match anywhere in the name, as
    /// in "access_token". The other names must match exactly, so "passport" is not treated as
    /// secret.
    /// </summary>
    static bool Secret(string key) {
        var name = Regex.Replace(key.ToLowerInvariant(), @"[^a-z0-9]", "");
        return name.Contains("password") || name.Contains("passwd") || name.Contains("secret") || name.Contains("token")
            || name is "pass" or "pwd" or "authorization" or "cookie" or "apikey" or "accesskey" or "privatekey";
    }
    /// <summary>
    /// Removes user info and secret query values from absolute URIs that have a host. Text that is
    /// not such a URI comes back unchanged, unless it is a pool URL containing '@' or '?'. In that
    /// case the whole value is replaced by a marker, because credentials could not be located and
    /// cut out.
    /// </summary>
    internal static string SafeText(string value, bool poolUrl = false) {
        var schemeless = poolUrl && !value.Contains("://", StringComparison.Ordinal);
        if(!Uri.TryCreate(schemeless ? "stratum+tcp://" + value : value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return poolUrl && (value.Contains('@') || value.Contains('?')) ? "[неверный URL]" : value;
        // Nothing to strip, so the original text is kept exactly as written.
        if(uri.UserInfo.Length == 0 && uri.Query.Length == 0) return value;
        try {
            var cleaned = new UriBuilder(uri){UserName = "", Password = ""};
            // Each query pair is split on its first '='. Only parameters whose decoded name is
            // secret get the value "[redacted]"; all other pairs are kept verbatim.
            if(!string.IsNullOrEmpty(uri.Query)) cleaned.Query = string.Join('&', uri.Query.TrimStart('?').Split('&').Select(p => {
                var kv = p.Split('=', 2); return Secret(Uri.UnescapeDataString(kv[0])) ? kv[0] + "=[redacted]" : p;
            }));
            var text = cleaned.Uri.ToString();
            return schemeless ? text[14..] : text;
        } catch (UriFormatException) { return "[неверный URL]"; }
    }
    /// <summary>
    /// Walks the node tree in place. Keys judged secret get a hidden marker whatever their value,
    /// and string values pass through SafeText. Only strings directly under a key named "URL" (any
    /// case) are handled as pool URLs. Array elements carry no key, so they are never handled that
    /// way.
    /// </summary>
    static JsonNode Sanitize(JsonNode? node, string? key = null) {
        // Keys are copied to an array first, because the loop reassigns properties of the object
        // it is walking. Each value is deep-cloned so the assigned node has no parent, which
        // JsonObject and JsonArray require.
        if(node is JsonObject obj) foreach(var name in obj.Select(p=>p.Key).ToArray())
            obj[name] = Secret(name) ? JsonValue.Create("[скрыто]") : Sanitize(obj[name]?.DeepClone(), name);
        else if(node is JsonArray arr) for(var i=0;i<arr.Count;i++) arr[i]=Sanitize(arr[i]?.DeepClone());
        else if(node is JsonValue v && v.TryGetValue<string>(out var s))
            return JsonValue.Create(SafeText(s, string.Equals(key, "URL", StringComparison.OrdinalIgnoreCase)))!;
        return node!;
    }
    /// <summary>
    /// Produces dotted paths with array indexes, for example "STATS[0].fan1". The root path is
    /// empty, so the first segment has no leading dot. Leaves are stored as their text, and JSON
    /// null as "null".
    /// </summary>
    static void Flatten(JsonElement node, string path, Dictionary<string,string> output) {
        if(node.ValueKind==JsonValueKind.Object) foreach(var p in node.EnumerateObject())
            Flatten(p.Value, path.Length==0 ? p.Name : path+"."+p.Name, output);
        else if(node.ValueKind==JsonValueKind.Array) { var i=0; foreach(var item in node.EnumerateArray()) Flatten(item,path+"["+i+++"]",output); }
        else output[path] = node.ValueKind==JsonValueKind.Null ? "null" : node.ToString();
    }
    /// <summary>
    /// Collects object rows stored under the given property names across every reply. An array
    /// contributes only its object elements, and a single object is added as one row.
    /// </summary>
    static List<JsonElement> Section(Dictionary<string,JsonElement> replies, params string[] names) {
        var result=new List<JsonElement>();
        foreach(var root in replies.Values) foreach(var name in names)
            if(root.ValueKind==JsonValueKind.Object && root.TryGetProperty(name, out var p)) {
                if(p.ValueKind==JsonValueKind.Array) result.AddRange(p.EnumerateArray().Where(e=>e.ValueKind==JsonValueKind.Object));
                else if(p.ValueKind==JsonValueKind.Object) result.Add(p);
            }
        return result;
    }
    /// <summary>
    /// Key order outranks row order: the first key is searched in every row before the next key is
    /// tried. Names are compared case-insensitively. Only non-blank strings, numbers and booleans
    /// count as a value.
    /// </summary>
    static string? Pick(IEnumerable<JsonElement> rows, params string[] keys) {
        foreach(var key in keys) foreach(var row in rows) if(row.ValueKind==JsonValueKind.Object) foreach(var p in row.EnumerateObject())
            if(p.Name.Equals(key,StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                if(!string.IsNullOrWhiteSpace(p.Value.ToString())) return p.Value.ToString();
        return null;
    }
    /// <summary>
    /// Parses with the invariant culture and rejects NaN and infinities, so "1,5" gives null.
    /// </summary>
    static double? Number(string? value) => double.TryParse(value, System.Globalization.NumberStyles.Float, Inv, out var n) && double.IsFinite(n) ? n : null;
    static double? Num(IEnumerable<JsonElement> rows, params string[] keys)=>Number(Pick(rows,keys));
    /// <summary>
    /// Converts to TH/s from whichever unit key appears first, for example "GHS 5s" = 95000 gives
    /// 95000/1000 = 95. Negative readings are skipped and the next unit is tried.
    /// </summary>
    static double? Rate(IEnumerable<JsonElement> rows,string window){foreach(var(p,d) in new[]{("THS ",1),("GHS ",1000),("MHS ",1e6),("KHS ",1e9)}){var v=Num(rows,p+window); if(v.HasValue&&v.Value>=0)return v.Value/d;} return null;}
    static IReadOnlyList<double> Temperatures(JsonElement value) {
        if(value.ValueKind==JsonValueKind.Array) return value.EnumerateArray().SelectMany(Temperatures).ToArray();
        if(value.ValueKind is not(JsonValueKind.String or JsonValueKind.Number)) return Array.Empty<double>();
        // A value such as "60-62-65" is split on '-', and anything else on ','. The regex requires
        // a leading digit, so a single "-5" is split on ',' and stays -5.
        var t=value.ToString().Trim();var sep=Regex.IsMatch(t,@"^\d+(?:\.\d+)?(?:-\d+(?:\.\d+)?)+$")?'-':',';
        // Zeros and values outside (-50, 200) are dropped, so "55,0,61" yields 55 and 61.
        return t.Split(sep,StringSplitOptions.TrimEntries).Select(Number).OfType<double>().Where(n=>n>-50&&n<200&&n!=0).ToArray();
    }
    /// <summary>
    /// Max over nullable doubles gives null when no matching sensor holds a reading.
    /// </summary>
    static double? MaxTemp(IEnumerable<JsonElement> rows, Func<string,bool> isSensorKey)=>rows.SelectMany(r=>r.EnumerateObject()).Where(p=>isSensorKey(p.Name)).SelectMany(p=>Temperatures(p.Value)).Select(n=>(double?)n).Max();
    static bool ChipSensor(string key) => Regex.IsMatch(key,@"^(?:temp_chip_?|temp2_)\d+$",RegexOptions.IgnoreCase);
    static bool PcbSensor(string key) => Regex.IsMatch(key,@"^temp(?:_pcb_?)?\d+$",RegexOptions.IgnoreCase);
    static bool MeasuredSensor(string key) => ChipSensor(key)||PcbSensor(key)||Regex.IsMatch(key,@"^temp_(?:max|pic\d+)$",RegexOptions.IgnoreCase);
    /// <summary>
    /// Only whole, non-negative values within int range become counts; 3.5 or -1 give null.
    /// </summary>
    static int? Count(double? value)=>value is>=0 and<=int.MaxValue && value==Math.Truncate(value.Value)?(int)value.Value:null;
    static bool? Boolean(string? text)=>text?.ToLowerInvariant() is "true" or "1" ? true : text?.ToLowerInvariant() is "false" or "0" ? false : null;
    static IReadOnlyList<FleetBoard> Boards(IReadOnlyList<JsonElement> stats) {
        // Board ids come from key suffixes, so "chain_acn1" and "temp_chip_2" give boards 1 and 2.
        // TryParse filters out digit runs too long for an int, and the ids are sorted and
        // deduplicated.
        var ids=stats.SelectMany(r=>r.EnumerateObject()).Select(p=>Regex.Match(p.Name,@"^(?:chain_(?:acn|acs|model|status|acn_expected)|pcb_(?:model|version)|temp_chip|temp_pcb|temp2)_?(\d+)$",RegexOptions.IgnoreCase)).Where(m=>m.Success && int.TryParse(m.Groups[1].Value,out _)).Select(m=>int.Parse(m.Groups[1].Value,Inv)).Distinct().Order();
        var boards=new List<FleetBoard>();
        foreach(var id in ids){var detected=Count(Num(stats,$"chain_acn{id}",$"chain_acn_{id}"));var expected=Count(Num(stats,$"chain_acn_expected{id}",$"chain_acn_expected_{id}"));
            var model=Pick(stats,$"chain_model{id}",$"chain_model_{id}",$"pcb_model{id}",$"pcb_model_{id}",$"pcb_version{id}",$"pcb_version_{id}");
            var status=Pick(stats,$"chain_status{id}",$"chain_status_{id}");
            var chipStatus=Pick(stats,$"chain_acs{id}",$"chain_acs_{id}");
            var pcb=BoardSensors(stats,$"temp_pcb{id}",$"temp_pcb_{id}",$"temp{id}");
            var chips=BoardSensors(stats,$"temp_chip{id}",$"temp_chip_{id}",$"temp2_{id}");
            // A board is only added when at least one field or sensor reports something for its
            // id.
            if((detected is>0)||(expected is>0)||model!=null||status!=null||chipStatus!=null||pcb.Count>0||chips.Count>0)
                boards.Add(new FleetBoard(id,model,detected,expected,pcb,chips,status));
        }
        return boards;
    }
    static IReadOnlyList<double> BoardSensors(IEnumerable<JsonElement> rows, params string[] keys)=>rows.SelectMany(r=>r.EnumerateObject()).Where(p=>keys.Contains(p.Name,StringComparer.OrdinalIgnoreCase)).SelectMany(p=>Temperatures(p.Value)).ToArray();
    static IReadOnlyDictionary<string,string> Fields(JsonElement row){var d=new Dictionary<string,string>();Flatten(row,"",d);return d;}
    public static Miner? Parse(string ip,string raw){
        var replies=new Dictionary<string,JsonElement>();
        try {
            using var doc=JsonDocument.Parse(raw);
            if(doc.RootElement.ValueKind!=JsonValueKind.Object) return null;
            // A reply keyed by protocol command names is split into one entry per command. Any
            // other object is stored whole as "response".
            if(doc.RootElement.EnumerateObject().Any(p=>MinerProtocol.Commands.Contains(p.Name)))
                foreach(var p in doc.RootElement.EnumerateObject()) replies[p.Name]=p.Value.Clone();
            else replies["response"]=doc.RootElement.Clone();
        } catch(JsonException) {
            // When the text is not a single JSON document, each line is parsed alone and trailing
            // NULs are removed. The counter only advances on an object, so names stay consecutive:
            // response0, response1 and so on.
            var i=0; foreach(var part in raw.Split('\n',StringSplitOptions.RemoveEmptyEntries)) {
                try { using var d=JsonDocument.Parse(part.TrimEnd('\0')); if(d.RootElement.ValueKind==JsonValueKind.Object) replies["response"+i++]=d.RootElement.Clone(); }
                catch(JsonException){}
            }
        }
        // Text with none of these sections is not treated as miner telemetry.
        if(Section(replies,"VERSION","SUMMARY","STATS","DEVS","POOLS").Count==0) return null;
        var root=Sanitize(JsonSerializer.SerializeToNode(replies))!;
        using var safe=JsonDocument.Parse(root.ToJsonString());
        // Replies are rebuilt from the sanitized document, so every later read sees redacted
        // values. These elements stay valid only while safe is undisposed, which covers the rest
        // of Parse.
        replies=safe.RootElement.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value);
        var flat=new Dictionary<string,string>();Flatten(safe.RootElement,"",flat);
        var versions=Section(replies,"VERSION");var summaries=Section(replies,"SUMMARY");var stats=Section(replies,"STATS");
        var pools=Section(replies,"POOLS");var devices=Section(replies,"DEVS");
        var metrics=new Dictionary<string,object?>();
        var currentThs=Rate(summaries,"5s")??Rate(stats,"5s");var averageThs=Rate(summaries,"av")??Rate(stats,"av");
        foreach(var(key,name) in new[]{("1m","Rate1mThs"),("15m","Rate15mThs"),("30m","Rate30mThs")})metrics[name]=Rate(summaries,key)??Rate(stats,key);
        var fanMap=new SortedDictionary<int,double>();
        foreach(var stat in stats.SelectMany(s=>s.EnumerateObject())){
            var match=Regex.Match(stat.Name,@"^fan_?([0-9]+)$",RegexOptions.IgnoreCase);
            // Keys like "fan1" or "fan_2" map index to RPM. A later duplicate index overwrites an
            // earlier one, and the sorted dictionary keeps fans in index order.
            if(match.Success && int.TryParse(match.Groups[1].Value,out var fanIndex) && Number(stat.Value.ToString())is { } fanRpm && fanRpm>=0) fanMap[fanIndex]=fanRpm;
        }
        metrics["Fans"]=null;
        // Null when no reply has a POOLS property, which keeps "not reported" apart from zero
        // pools.
        metrics["PoolCount"]=replies.Values.Any(v=>v.ValueKind==JsonValueKind.Object&&v.TryGetProperty("POOLS",out _)) ? (double)pools.Count : null;
        var fleetPools=pools.Select(p=>new FleetPool(Count(Num(new[]{p},"POOL")),Pick(new[]{p},"URL"),Pick(new[]{p},"User"),Pick(new[]{p},"Status"),Boolean(Pick(new[]{p},"Stratum Active")))).OrderBy(p=>p.Index).ToArray();
        metrics["FirmwareVersion"]=Pick(stats,"firmware_version","FirmwareVersion","firmware","fw_version")??Pick(versions,"firmware_version","firmware","BMMiner","CGMiner");
        metrics["MinerVersion"]=Pick(versions,"BMMiner","CGMiner");metrics["DriverVersion"]=Pick(stats,"miner_version");
        metrics["FirmwareDate"]=Pick(versions,"CompileTime")??Pick(stats,"CompileTime");
        metrics["ApiVersion"]=Pick(versions,"API");
        foreach(var(name,key) in new[]{("Accepted","Accepted"),("Rejected","Rejected"),("Stale","Stale"),("HardwareErrors","Hardware Errors"),("RejectedPercent","Pool Rejected%"),("HardwarePercent","Device Hardware%")})metrics[name]=Num(summaries,key);
        metrics["Frequency"]=Num(stats,"frequency","total_freqavg");
        metrics["AsicCount"]=Num(stats,"total_acn");
        metrics["PowerWatts"]=Num(stats,"power_watt","Power Consumption","power_consumption","Power");
        var notes=new List<string>();bool ok=false;
        foreach(var(name,value) in replies){
            if(value.ValueKind!=JsonValueKind.Object)continue;
            if(value.TryGetProperty("error",out var err))notes.Add($"{name}: {err}");
            if(value.TryGetProperty("STATUS",out var statuses)&&statuses.ValueKind==JsonValueKind.Array)
                foreach(var status in statuses.EnumerateArray()){var code=Pick(new[]{status},"STATUS");if(code=="S")ok=true;if(code is "E" or "F" or "W")notes.Add(name+": "+(Pick(new[]{status},"Msg")??code));}
        }
        metrics["ApiNotes"]=string.Join(" | ",notes);
        // Local time of the read, not UTC.
        metrics["ReadTime"]=DateTime.Now;
        // Gives "version / date", or only the part that is present. When both are missing the
        // result is empty and the Miner gets "—".
        var firmware=string.Join(" / ",new object?[]{metrics["FirmwareVersion"],metrics["FirmwareDate"]}.Where(v=>v!=null));
        var boards=Boards(stats);
        var parsed=new FleetTelemetry{
            Name=Pick(stats,"hostname","miner_name")??Pick(versions,"hostname","miner_name"),
            CurrentThs=currentThs,AverageThs=averageThs,UptimeSeconds=Count(Num(summaries,"Elapsed"))??Count(Num(stats,"Elapsed")),
            BoardCount=Count(Num(stats,"miner_count","chain_num"))??(boards.Count>0?boards.Count:null),
            TotalChips=Count(Num(stats,"total_acn")),
            TempMax=MaxTemp(stats,MeasuredSensor),ChipTempMax=MaxTemp(stats,ChipSensor),PcbTempMax=MaxTemp(stats,PcbSensor),
            Boards=boards,Pools=fleetPools,
            Fans=fanMap.Select(f=>new FleetFan(f.Key,f.Value)).ToArray()
        };
        var full=new Miner(ip,Pick(versions,"Type","Model")??Pick(stats,"Type","Model")??"ASIC",
            firmware.Length==0 ? "—" : firmware,"—","—",ok ? "Доступен" : "Проверьте API",
            root.ToJsonString(new JsonSerializerOptions{WriteIndented=true}));
        full.Metrics=metrics;full.Fields=flat;
        full.Pools=pools.Select(Fields).ToArray();
        full.Devices=devices.Concat(Section(replies,"DEVDETAILS")).Select(Fields).ToArray();
        // The indented JSON handed to Miner is the sanitized tree, so it carries no removed
        // credentials.
        return FleetTelemetryReader.Apply(full,parsed);
    }
}
