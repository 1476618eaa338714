/*
 * Describes the miner grid's columns as one ordered list of specs and builds a DataTable of miners
 * from it. Table adds two helper columns, a selection flag and a numeric IP sort key, and then one
 * typed column per spec. It fills each cell through Value, which reads a few fields directly from
 * the miner and takes every other key from its Metrics dictionary.
 */
using System.Data;
using System.Net;

namespace Toolkit720;
/// <summary>
/// Width defaults to 120. Format, when given, is a .NET format string such as "0.00" or a date
/// pattern like the one on ReadTime.
/// </summary>
public sealed record ColumnSpec(string Key, string Title, Type Type, int Width = 120, string? Format = null);
public static class DeviceColumns
{
    /// <summary>
    /// The order of this array is the order of the table's columns. Each Key is either one of the
    /// keys Value handles itself or a Metrics key, and the stored metric must convert to the spec's
    /// Type.
    /// </summary>
    public static readonly ColumnSpec[] All =
[
        new("Ip","IP / веб",typeof(string),135), new("Name","Имя",typeof(string),170), new("Model","Модель",typeof(string),180),
        new("Pcb","PCB / платы",typeof(string),170), new("Chips","Чипы по платам",typeof(string),170),
        new("CurrentThs","Текущий, TH/s",typeof(double),120,"0.00"), new("AverageThs","Средний, TH/s",typeof(double),120,"0.00"), new("TempMax","Макс. t°, °C",typeof(double),105,"0.#"),
        new("Temperatures","Температуры",typeof(string),165), new("Fan1","Вент. 1 RPM",typeof(double),120), new("Fan2","Вент. 2 RPM",typeof(double),120), new("Fan3","Вент. 3 RPM",typeof(double),120), new("Fan4","Вент. 4 RPM",typeof(double),120),
        new("ActivePool","Активный пул",typeof(string),240), new("Workers","Воркеры",typeof(string),210), new("FirmwareVersion","Версия ПО / майнера",typeof(string),190),
        new("FirmwareDate","CompileTime / сборка ПО",typeof(string),225), new("ApiVersion","Версия API",typeof(string),120), new("MinerVersion","BMMiner / CGMiner",typeof(string),155), new("DriverVersion","miner_version (API)",typeof(string),175),
        new("PoolCount","Пулов",typeof(double),75,"0"), new("PoolUrls","Все пулы",typeof(string),300), new("PoolStates","Статусы пулов",typeof(string),220),
        new("UptimeSeconds","Аптайм, сек",typeof(double),125,"0"),
        new("Accepted","Accepted",typeof(double),110,"0"), new("Rejected","Rejected",typeof(double),100,"0"), new("Stale","Stale",typeof(double),90,"0"),
        new("HardwareErrors","HW errors",typeof(double),100,"0"), new("RejectedPercent","Rejected, %",typeof(double),105,"0.###"), new("HardwarePercent","HW, %",typeof(double),95,"0.###"),
        new("Rate1mThs","1 мин, TH/s",typeof(double),115,"0.00"), new("Rate15mThs","15 мин, TH/s",typeof(double),120,"0.00"), new("Rate30mThs","30 мин, TH/s",typeof(double),120,"0.00"),
        new("ChipTempMax","Чипы max, °C",typeof(double),125,"0.#"), new("PcbTempMax","Платы max, °C",typeof(double),125,"0.#"), new("Fans","Все вентиляторы RPM",typeof(string),260),
        new("Frequency","Частота MHz",typeof(double),120,"0.##"), new("ChainCount","Плат (API)",typeof(double),110,"0"), new("AsicCount","Чипов (API)",typeof(double),115,"0"),
        new("PowerWatts","Мощность API, Вт",typeof(double),155,"0.##"),
        new("Status","Статус",typeof(string),150), new("ApiNotes","Недоступные команды",typeof(string),320), new("ReadTime","Снято",typeof(DateTime),160,"yyyy-MM-dd HH:mm:ss")
    ];
    /// <summary>
    /// Only Ip, Model and Status come from miner properties. Every other key, Name included, is
    /// looked up in Metrics and gives null when absent.
    /// </summary>
    public static object? Value(Miner miner, string key) => key switch { "Ip"=>miner.Ip, "Model"=>miner.Model, "Status"=>miner.Status, _=>miner.Metrics.GetValueOrDefault(key) };
    public static DataTable Table(IEnumerable<Miner> miners, ISet<string> selected)
    {
        var table = new DataTable(); table.Columns.Add("Selected",typeof(bool)); table.Columns.Add("IpOrder", typeof(long)); foreach (var spec in All) table.Columns.Add(spec.Key,spec.Type);
        foreach (var miner in miners)
        {
            // The check is by exact IP string, so the set must hold addresses in the same form as
            // miner.Ip.
            var row = table.NewRow(); row["Selected"]=selected.Contains(miner.Ip);
            row["IpOrder"]=IPAddress.Parse(miner.Ip).GetAddressBytes().Aggregate(0L,(n,b)=>(n<<8)|b);
            // A missing metric is stored as DBNull.Value, which is how a DataTable marks an empty
            // cell.
            foreach (var spec in All) row[spec.Key] = Value(miner,spec.Key) ?? DBNull.Value; table.Rows.Add(row);
        }
        return table;
    }
    /// <summary>
    /// Single throws unless Validation.Expand yields exactly one item, so this only works for input
    /// naming one host.
    /// </summary>
    public static string WebUrl(string ip) => $"http://{Validation.Expand(ip).Single()}/";
}
