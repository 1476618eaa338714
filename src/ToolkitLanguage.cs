/*
 * Keeps one UI language for the whole process and translates source strings through a
 * tab-separated table stored as a constant. On first use of the class, static initialization
 * builds Languages, then parses the table into a dictionary keyed by the first (ru) column, so a
 * malformed row stops the class from loading at all. Set resolves a culture-like code to an entry
 * and publishes it with Volatile.Write. T and F each read that entry once and return the cell for
 * its column, or the key itself for column 0 or an unknown key. F also formats the result with
 * that entry's culture.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Toolkit720;

/// <summary>
/// Process-wide UI language. Applied strings come from the embedded
/// translation table (the source text and one column per language), with the
/// source as fallback.
/// </summary>
internal static class ToolkitLanguage
{
    /// <summary>
    /// One selectable UI language. Find compares Code against incoming codes, ignoring case. F
    /// passes Culture to string.Format. TranslationColumn is the index into each parsed row whose
    /// text T and F return. Column 0 is special: Lookup treats it as the key's own column and
    /// returns the key without touching the dictionary. Every TranslationColumn must stay below
    /// Languages.Count, because LoadTranslations gives each row exactly that many cells. A larger
    /// value would make Lookup throw IndexOutOfRangeException on the first key that has a row.
    /// </summary>
    public sealed record Language(
        string Code,
        string NativeName,
        CultureInfo Culture,
        int TranslationColumn);

    /// <summary>
    /// defaultLanguage relies on this order, because index 0 becomes both the starting language and
    /// the fallback. Moving another entry to the front changes what Set picks for unknown codes.
    /// The entry count also fixes the table width: LoadTranslations rejects any row whose cell
    /// count differs from Languages.Count, so adding a seventh language means adding a seventh cell
    /// to every row of TranslationTable. Columns are assigned per entry, not by position. en, first
    /// in the list, uses column 1, while ru, second, owns the source column 0. Array.AsReadOnly
    /// wraps the array so callers cannot replace entries.
    /// </summary>
    public static IReadOnlyList<Language> Languages { get; } = Array.AsReadOnly<Language>(
    [
        new("en", "English",   CultureInfo.GetCultureInfo("en-US"), 1),
        new("ru", "Русский",   CultureInfo.GetCultureInfo("ru-RU"), 0),
        new("zh", "简体中文",   CultureInfo.GetCultureInfo("zh-CN"), 2),
        new("es", "Español",   CultureInfo.GetCultureInfo("es-ES"), 3),
        new("pt", "Português", CultureInfo.GetCultureInfo("pt-BR"), 4),
        new("fr", "Français",  CultureInfo.GetCultureInfo("fr-FR"), 5),
    ]);

    /// <summary>
    /// Static fields initialize in textual order, so this must stay below Languages and above
    /// current. If current were declared first, it would capture null and the first T would throw.
    /// With the list as shown, this is the en entry. It is the language in effect before any Set
    /// call, and the one Set falls back to when Find returns null.
    /// </summary>
    private static readonly Language defaultLanguage =
        Languages[0];
    /// <summary>
    /// Built once during static initialization by LoadTranslations. That method reads
    /// Languages.Count, so this declaration must stay below Languages, or the count would be read
    /// from a null list. If the table holds a malformed row or a repeated key, the exception
    /// surfaces as a TypeInitializationException on the first access to any member of
    /// ToolkitLanguage, and every later access fails the same way. After construction the
    /// dictionary is never changed, only read by Lookup, so lookups from several threads need no
    /// lock.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> translations =
        LoadTranslations();
    /// <summary>
    /// The only mutable shared state in the class. Set writes it only through Volatile.Write, and
    /// the getters, T and F read it only through Volatile.Read. Each reader therefore gets one
    /// complete Language reference, either the old one or the new one. Because a record instance is
    /// never modified here, its Code, Culture and column all belong to the same language. The
    /// starting value is defaultLanguage, so T and F work before any Set call.
    /// </summary>
    private static Language current = defaultLanguage;

    /// <summary>
    /// Returns the neutral code of the current entry, "en" until Set changes it. This reads current
    /// on its own. A caller that reads CurrentCode and then Culture while another thread calls Set
    /// can therefore get values from two different languages. T and F avoid that by reading once
    /// into a local.
    /// </summary>
    public static string CurrentCode => Volatile.Read(in current).Code;

    /// <summary>
    /// Follows the same single-read rule as CurrentCode. After Set("zh-CN") this returns the zh-CN
    /// culture of the zh entry. After Set("pt-PT") it returns pt-BR, because matching keeps only
    /// the part before the first hyphen and the pt entry carries pt-BR. So the culture returned is
    /// the entry's own, not the one the caller passed in.
    /// </summary>
    public static CultureInfo Culture => Volatile.Read(in current).Culture;

    /// <summary>
    /// Never throws for an unrecognised code; it falls back instead. Traces: "fr-CA" gives neutral
    /// part "fr", which selects the Français entry with culture fr-FR. "RU" matches "ru" ignoring
    /// case and selects column 0, so T then returns keys unchanged. "de-DE", "" and "   " make Find
    /// return null, which selects the en entry. Set only swaps the reference. Strings already
    /// produced by T or F stay in the old language until callers ask again.
    /// </summary>
    public static void Set(string code)
    {
        // The ?? operator turns a null from Find into the default. Without it, current could
        // become null, and the next T or F would throw NullReferenceException when Lookup reads
        // TranslationColumn.
        Volatile.Write(ref current, Find(code) ?? defaultLanguage);
    }

    /// <summary>
    /// Returns the text for key in the current language without formatting, so placeholders such as
    /// {0} stay literal in the result. The key must equal the ru cell exactly as LoadTranslations
    /// stored it, after backslash-r and backslash-n were turned into real CR and LF. A key that
    /// differs in any code unit, for example a straight quote in place of a guillemet or one space
    /// fewer, finds no row and comes back as the same string.
    /// </summary>
    public static string T(string key)
    {
        // Reading into a local once means Lookup works against a single language, even if Set runs
        // on another thread meanwhile.
        var language = Volatile.Read(in current);
        // Example with the en entry: key "Отмена" finds its row and returns cell 1, "Cancel". With
        // the ru entry, the same call returns "Отмена" without consulting the dictionary.
        return Lookup(key, language);
    }

    /// <summary>
    /// Translates key the same way as T, then fills its placeholders from args using the culture of
    /// that same language. Every column of a row is formatted with the same args, so all six cells
    /// of a row must use compatible placeholder indices. string.Format throws FormatException if
    /// the chosen text refers to an index at or beyond args.Length, or has an unbalanced brace. A
    /// key with no row falls back to the key, which is then formatted itself, so F still produces
    /// output for text that is not in the table.
    /// </summary>
    public static string F(string key, params object[] args)
    {
        // One read keeps the culture and the column together, so a concurrent Set cannot make F
        // format zh text with fr-FR number rules.
        var language = Volatile.Read(in current);
        // Worked example: with the en entry, the row whose en cell is "Devices  {0:N0}" and an
        // argument of 1234 yields "Devices  1,234" under en-US. Under fr-FR the same N0 uses the
        // French group separator instead of a comma. For a chips temperature of 71.26, the {0:0.#}
        // pattern gives "71.3" under en-US and "71,3" under fr-FR. Placeholders with HH:mm:ss
        // expect a date or time argument.
        return string.Format(language.Culture, Lookup(key, language), args);
    }

    /// <summary>
    /// Maps a language or culture name to an entry in Languages, or returns null when nothing
    /// matches. Only the neutral part is compared, ordinally and ignoring case, so "ES-mx", "es"
    /// and "es-ES" all select the Español entry. FirstOrDefault returns the first match. The codes
    /// listed in Languages are all distinct, so at most one entry can match.
    /// </summary>
    private static Language? Find(string? code)
    {
        // Null, empty and whitespace-only codes return null here, before Split runs, and Set turns
        // that into the default. A code with surrounding spaces, such as " zh", is not trimmed. It
        // passes this check but then fails to match any entry.
        if (string.IsNullOrWhiteSpace(code)) return null;

        // The neutral part of a culture name such as "zh-CN" identifies the
        // language.
        var neutralCode = code.Split('-', 2)[0];
        // Split with a count of 2 yields at most two parts, and part 0 always exists. So
        // "zh-Hans-CN" is compared as "zh", and a code without a hyphen is compared whole. An
        // underscore form such as "zh_CN" is not split, so it matches nothing and returns null.
        return Languages.FirstOrDefault(language =>
            language.Code.Equals(neutralCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the key itself in two cases: the language uses column 0, which is the key's own
    /// column, or the key has no row. Otherwise it returns the row's cell for the language's
    /// column. Loading requires every row to have Languages.Count non-empty cells, so for a key
    /// that is found the result is never null or empty.
    /// </summary>
    private static string Lookup(string key, Language language)
    {
        // The column 0 check comes first, so the ru language skips the dictionary entirely. It
        // returns the caller's string exactly, even when that string is absent from the table.
        if (language.TranslationColumn == 0 ||
            !translations.TryGetValue(key, out var row))
            return key;

        // The index stays in range only while every TranslationColumn is below Languages.Count,
        // which equals the row length enforced during loading. Example: zh uses column 2, so the
        // row keyed "Сохранить" yields "保存", and with es (column 3) it yields "Guardar".
        return row[language.TranslationColumn];
    }

    /// <summary>
    /// Turns TranslationTable into a map from column 0 text to the full row, one line at a time.
    /// Blank lines and lines starting with # are skipped. Every other line must split on tabs into
    /// exactly Languages.Count non-empty cells. Each cell then has its escaped line breaks turned
    /// into real ones, and cell 0 is included, so the stored key holds the real characters. A
    /// malformed row throws InvalidDataException, and a repeated key makes Dictionary.Add throw
    /// ArgumentException. Either one aborts static initialization of the class.
    /// </summary>
    private static Dictionary<string, string[]> LoadTranslations()
    {
        // Ordinal comparison treats keys as equal only if their code units are identical, with no
        // culture or case rules. Two strings that look alike but differ in code units therefore
        // count as different keys. Examples are ё and е, a non-breaking and a plain space, or
        // composed and decomposed accents.
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);

        // StringReader reads the constant straight from memory. The using declaration disposes the
        // reader when the method returns or throws, including when a row is rejected.
        using var reader = new StringReader(TranslationTable);
        // ReadLine ends a line at \n, \r or \r\n. That is why the table writes line breaks inside
        // a cell as two-character backslash escapes: a real one would cut the row in two, and each
        // half would fail the cell-count check. The final row has no trailing newline but is still
        // returned. The pattern stops on the null that ReadLine gives at the end of the text.
        while (reader.ReadLine() is { } line)
        {
            // Checking Length first keeps line[0] from throwing on the blank lines that separate
            // sections. A # only marks a comment in the first character of a line. A cell in a
            // later column that begins with # is kept as data.
            if (line.Length == 0 || line[0] == '#') continue;

            // Tabs are the only separator and there is no quoting, so no cell can contain a tab.
            // Spaces are kept exactly as written, including runs such as the four spaces inside
            // some keys, and callers of T and F must reproduce them exactly.
            var cells = line.Split('\t');
            // Rejects a row whose cell count differs from Languages.Count, or that contains an
            // empty cell. Example: a row with only five tab-separated values throws, and so does
            // one ending in a stray tab, which adds a seventh, empty cell. Two adjacent tabs give
            // an empty cell and are caught by the Any check. cells[0] always exists because Split
            // returns at least one element, so building the message cannot itself fail.
            if (cells.Length != Languages.Count ||
                cells.Any(string.IsNullOrEmpty))
                throw new InvalidDataException(
                    "An incomplete translation row starts with: " + cells[0]);

            // Converts the two-character sequences backslash-r and backslash-n into CR and LF, in
            // every column including the key. The sequences do not overlap, so the order of the
            // two Replace calls does not change the result. A cell written with backslash-r
            // backslash-n ends up with CR LF. Any backslash followed by n in a cell is converted
            // too, so the table has no way to keep that pair as literal text.
            for (var index = 0; index < cells.Length; index++)
                cells[index] = cells[index]
                    .Replace("\\r", "\r", StringComparison.Ordinal)
                    .Replace("\\n", "\n", StringComparison.Ordinal);

            // The row array itself is stored, so Lookup reads the converted cells, and row[0]
            // always equals the key. Add throws ArgumentException when two rows share the same
            // column 0 text after conversion, even if their other columns differ.
            result.Add(cells[0], cells);
        }

        // Returned as a Dictionary but kept in translations behind IReadOnlyDictionary, so the
        // rest of the class can only read it.
        return result;
    }

    /// <summary>
    /// Embedded data read by LoadTranslations. Rows are separated by \n and cells by tabs, in
    /// column order ru (source and key), en, zh, es, pt, fr, matching each entry's
    /// TranslationColumn. Lines starting with # only label sections, and the standalone "\n" pieces
    /// create blank lines; both are skipped. Line breaks inside a cell are written as backslash-r
    /// backslash-n and become CR LF on load. Placeholders such as {0:N0} must keep the same indices
    /// across a row, because F formats whichever column is current with one set of arguments. As a
    /// const, it needs no runtime initialization, so field order does not affect it.
    /// </summary>
    private const string TranslationTable =
        "# Main window and groups\n" +
        "Язык\tLanguage\t语言\tIdioma\tIdioma\tLangue\n" +
        "Веб-доступ\tWeb login\t网页登录\tAcceso web\tAcesso web\tAccès Web\n" +
        "Данные веб-интерфейса этого ASIC для чтения платы\tThis ASIC's web login for reading its control board\t用于读取此矿机控制板的网页凭据\tAcceso web de este ASIC para leer su placa de control\tAcesso web deste ASIC para ler a placa de controle\tAccès Web de cet ASIC pour lire sa carte de contrôle\n" +
        "Данные сохраняются в Windows только для чтения платы этого ASIC.\tWindows stores this login only for reading this ASIC's control board.\tWindows 仅保存用于读取此矿机控制板的登录信息。\tWindows guarda el acceso solo para leer la placa de control de este ASIC.\tO Windows guarda o acesso só para ler a placa de controle deste ASIC.\tWindows conserve cet accès uniquement pour lire la carte de contrôle de cet ASIC.\n" +
        "Удалить данные входа\tRemove login\t移除登录信息\tEliminar acceso\tRemover acesso\tSupprimer l’accès\n" +
        "Веб-доступ сохранён. Запустите сканирование.\tWeb login saved. Scan ranges again.\t网页登录已保存。请重新扫描。\tAcceso web guardado. Vuelve a escanear.\tAcesso web salvo. Faça uma nova varredura.\tAccès Web enregistré. Relancez le scan.\n" +
        "Данные входа удалены.\tWeb login removed.\t已移除登录信息。\tAcceso web eliminado.\tAcesso web removido.\tAccès Web supprimé.\n" +
        "Не удалось обновить данные входа в хранилище Windows.\tCould not update the login in Windows Credential Manager.\t无法更新 Windows 凭据管理器中的登录信息。\tNo se pudo actualizar el acceso en el Administrador de credenciales de Windows.\tNão foi possível atualizar o acesso no Gerenciador de Credenciais do Windows.\tImpossible de modifier l’accès dans le Gestionnaire d’identification Windows.\n" +
        "ASIC отклонил данные входа. Проверьте логин и пароль.\tThe ASIC rejected the login. Check the username and password.\t矿机拒绝登录。请检查用户名和密码。\tEl ASIC rechazó el acceso. Comprueba el usuario y la contraseña.\tO ASIC recusou o acesso. Verifique o usuário e a senha.\tL’ASIC a refusé l’accès. Vérifiez l’identifiant et le mot de passe.\n" +
        "ASIC не сообщил тип контрольной платы.\tThe ASIC did not report its control board.\t矿机未报告控制板类型。\tEl ASIC no indicó el tipo de placa de control.\tO ASIC não informou o tipo da placa de controle.\tL’ASIC n’a pas indiqué le type de carte de contrôle.\n" +
        "ASIC сообщил противоречивые данные о плате.\tThe ASIC reported conflicting control-board information.\t矿机报告的控制板信息互相矛盾。\tEl ASIC indicó datos contradictorios sobre la placa.\tO ASIC informou dados conflitantes sobre a placa.\tL’ASIC a indiqué des informations contradictoires sur la carte.\n" +
        "Не удалось прочитать плату через веб-интерфейс ASIC.\tCould not read the control board through the ASIC's web interface.\t无法通过矿机网页读取控制板。\tNo se pudo leer la placa de control mediante la interfaz web del ASIC.\tNão foi possível ler a placa de controle pela interface web do ASIC.\tImpossible de lire la carte de contrôle via l’interface Web de l’ASIC.\n" +
        "drasato — управление ASIC\tdrasato — ASIC management\tdrasato — 矿机管理\tdrasato — Gestión de ASIC\tdrasato — Gerenciamento de ASICs\tdrasato — Gestion des ASIC\n" +
        "Toolkits   /   Мониторинг\tToolkit   /   Monitoring\t工具箱   /   监控\tToolkit   /   Monitorización\tToolkit   /   Monitoramento\tToolkit   /   Supervision\n" +
        "Новая\tNew\t新建\tNuevo\tNovo\tNouveau\n" +
        "Переименовать\tRename\t重命名\tRenombrar\tRenomear\tRenommer\n" +
        "Удалить\tDelete\t删除\tEliminar\tExcluir\tSupprimer\n" +
        "Добавить диапазон\tAdd range\t添加范围\tAñadir rango\tAdicionar intervalo\tAjouter une plage\n" +
        "Убрать\tRemove\t移除\tQuitar\tRemover\tRetirer\n" +
        "Диапазоны\tRanges\t地址范围\tRangos\tIntervalos\tPlages\n" +
        "Сканирование диапазонов\tScan ranges\t扫描地址范围\tEscanear rangos\tVarrer intervalos\tScanner les plages\n" +
        "Отмена\tCancel\t取消\tCancelar\tCancelar\tAnnuler\n" +
        "Демонстрационные данные\tDemo data\t演示数据\tDatos de demostración\tDados de demonstração\tDonnées de démonstration\n" +
        "Прогресс операции прошивки\tFirmware operation progress\t固件操作进度\tProgreso de la operación de firmware\tProgresso da operação de firmware\tProgression de l’opération sur le micrologiciel\n" +
        "Не удалось открыть локальные настройки: {0}\tCould not load local settings: {0}\t无法加载本地设置：{0}\tNo se pudo cargar la configuración local: {0}\tNão foi possível carregar as configurações locais: {0}\tImpossible de charger les paramètres locaux : {0}\n" +
        "Основная\tMain\t主组\tPrincipal\tPrincipal\tPrincipal\n" +
        "Диапазоны выбранной группы\tRanges in the selected group\t所选组的地址范围\tRangos del grupo seleccionado\tIntervalos do grupo selecionado\tPlages du groupe sélectionné\n" +
        "Вкл.\tOn\t启用\tActivado\tAtivo\tActif\n" +
        "Демо: браузер не открывается.\tDemo: the browser will not open.\t演示：不会打开浏览器。\tDemo: no se abrirá el navegador.\tDemo: o navegador não será aberto.\tDémo : le navigateur ne s’ouvrira pas.\n" +
        "Не удалось открыть браузер. Адрес ASIC: {0}.\tCould not open the browser. ASIC address: {0}.\t无法打开浏览器。矿机地址：{0}。\tNo se pudo abrir el navegador. Dirección del ASIC: {0}.\tNão foi possível abrir o navegador. Endereço do ASIC: {0}.\tImpossible d’ouvrir le navigateur. Adresse de l’ASIC : {0}.\n" +
        "Демо: показаны примеры, поиск в сети отключён.\tDemo: sample data is shown; network scanning is disabled.\t演示：仅显示示例数据，已禁用网络扫描。\tDemo: se muestran datos de ejemplo; el escaneo de red está desactivado.\tDemo: são exibidos exemplos; a varredura da rede está desativada.\tDémo : les données sont fictives et le scan réseau est désactivé.\n" +
        "drasato — новая группа\tdrasato — New group\tdrasato — 新建组\tdrasato — Nuevo grupo\tdrasato — Novo grupo\tdrasato — Nouveau groupe\n" +
        "drasato — переименовать группу\tdrasato — Rename group\tdrasato — 重命名组\tdrasato — Renombrar grupo\tdrasato — Renomear grupo\tdrasato — Renommer le groupe\n" +
        "Название группы\tGroup name\t组名\tNombre del grupo\tNome do grupo\tNom du groupe\n" +
        "Сохранить\tSave\t保存\tGuardar\tSalvar\tEnregistrer\n" +
        "Укажите непустое и уникальное название.\tEnter a unique name.\t请输入不重复的组名。\tIntroduce un nombre único.\tInforme um nome exclusivo.\tSaisissez un nom unique.\n" +
        "Группа «{0}» выбрана.\tGroup “{0}” selected.\t已选择“{0}”组。\tGrupo «{0}» seleccionado.\tGrupo “{0}” selecionado.\tGroupe « {0} » sélectionné.\n" +
        "Удалить группу «{0}» и её диапазоны?\tDelete group “{0}” and its ranges?\t删除“{0}”组及其地址范围？\t¿Eliminar el grupo «{0}» y sus rangos?\tExcluir o grupo “{0}” e seus intervalos?\tSupprimer le groupe « {0} » et ses plages ?\n" +
        "drasato — группы\tdrasato — Groups\tdrasato — 组\tdrasato — Grupos\tdrasato — Grupos\tdrasato — Groupes\n" +
        "Дождитесь результата операции перед закрытием.\tWait for the operation to finish before closing.\t请等待操作完成后再关闭。\tEspera a que termine la operación antes de cerrar.\tAguarde o término da operação antes de fechar.\tAttendez la fin de l’opération avant de fermer.\n" +
        "Не удалось сохранить группы: {0}\tCould not save the groups: {0}\t无法保存组：{0}\tNo se pudieron guardar los grupos: {0}\tNão foi possível salvar os grupos: {0}\tImpossible d’enregistrer les groupes : {0}\n" +
        "Демо: поиск, запись на устройства и подготовка файлов отключены.\tDemo: scanning, writing to devices and file preparation are disabled.\t演示：已禁用扫描、写入设备和准备文件。\tDemo: el escaneo, la escritura en dispositivos y la preparación de archivos están desactivados.\tDemo: a varredura, a gravação nos dispositivos e o preparo dos arquivos estão desativados.\tDémo : le scan, l’écriture sur les appareils et la préparation des fichiers sont désactivés.\n" +
        "Тест\tTest\t测试\tPrueba\tTeste\tTest\n" +
        "Фильтр статуса\tStatus filter\t状态筛选\tFiltro de estado\tFiltro de estado\tFiltre d’état\n" +
        "Поиск в таблице\tSearch the table\t搜索表格\tBuscar en la tabla\tBuscar na tabela\tRechercher dans le tableau\n" +
        "IP, имя, модель или прошивка\tIP, name, model or firmware\tIP、名称、型号或固件\tIP, nombre, modelo o firmware\tIP, nome, modelo ou firmware\tIP, nom, modèle ou micrologiciel\n" +
        "IP, модель или прошивка\tIP, model or firmware\tIP、型号或固件\tIP, modelo o firmware\tIP, modelo ou firmware\tIP, modèle ou micrologiciel\n" +
        "Тема: светлая\tTheme: light\t浅色主题\tTema: claro\tTema: claro\tThème : clair\n" +
        "Тема: тёмная\tTheme: dark\t深色主题\tTema: oscuro\tTema: escuro\tThème : sombre\n" +
        "Сбросить\tReset\t重置\tRestablecer\tRedefinir\tRéinitialiser\n" +
        "Журналы\tLogs\t日志\tRegistros\tRegistos\tJournaux\n" +
        "Не удалось записать журнал: {0}\tCould not write the log: {0}\t无法写入日志：{0}\tNo se pudo escribir el registro: {0}\tNão foi possível gravar o registo: {0}\tImpossible d’écrire le journal : {0}\n" +
        "Не удалось открыть папку журналов: {0}\tCould not open the log folder: {0}\t无法打开日志文件夹：{0}\tNo se pudo abrir la carpeta de registros: {0}\tNão foi possível abrir a pasta de registos: {0}\tImpossible d’ouvrir le dossier des journaux : {0}\n" +
        "Проблемы в парке\tFleet issues\t矿机问题\tProblemas de la flota\tProblemas na frota\tProblèmes du parc\n" +
        "Проблемные ASIC\tASICs with issues\t有问题的矿机\tASIC con problemas\tASICs com problemas\tASIC en difficulté\n" +
        "Группа поиска ASIC\tASIC scan group\t矿机扫描组\tGrupo de escaneo de ASIC\tGrupo de varredura de ASICs\tGroupe de scan des ASIC\n" +
        "Устройство\tDevice\t设备\tDispositivo\tDispositivo\tAppareil\n" +
        "Устройства  {0:N0}\tDevices  {0:N0}\t设备  {0:N0}\tDispositivos  {0:N0}\tDispositivos  {0:N0}\tAppareils  {0:N0}\n" +
        "Устройства  {0:N0} / {1:N0}\tDevices  {0:N0} / {1:N0}\t设备  {0:N0} / {1:N0}\tDispositivos  {0:N0} / {1:N0}\tDispositivos  {0:N0} / {1:N0}\tAppareils  {0:N0} / {1:N0}\n" +
        "Не выбрано\tNo selection\t未选择\tSin selección\tNenhum selecionado\tAucune sélection\n" +
        "Выберите строку или IP на карте.\tSelect a row or an IP on the map.\t请选择一行或地图上的 IP。\tSelecciona una fila o una IP en el mapa.\tSelecione uma linha ou um IP no mapa.\tSélectionnez une ligne ou une adresse IP sur la carte.\n" +
        "ASIC. Пробел в первом столбце изменяет отметку. Enter на IP открывает дашборд.\tASICs. Space toggles selection in the first column. Enter on an IP opens its dashboard.\t矿机列表。在首列按空格切换选中状态。在 IP 上按回车打开仪表板。\tASIC. Pulsa Espacio en la primera columna para cambiar la selección. Intro sobre una IP abre su panel.\tASICs. Pressione Espaço na primeira coluna para alternar a seleção. Enter sobre um IP abre o painel.\tASIC. Espace dans la première colonne coche ou décoche la ligne. Entrée sur une IP ouvre son tableau de bord.\n" +
        "Отметить или снять отметки у всех видимых ASIC\tSelect or clear all visible ASICs\t选择或取消选择所有可见矿机\tMarcar o desmarcar todos los ASIC visibles\tMarcar ou desmarcar todos os ASICs visíveis\tCocher ou décocher tous les ASIC visibles\n" +
        "Выбранное устройство\tSelected device\t所选设备\tDispositivo seleccionado\tDispositivo selecionado\tAppareil sélectionné\n" +
        "Команды для: {0}\tCommands for: {0}\t命令目标：{0}\tComandos para: {0}\tComandos para: {0}\tCommandes pour : {0}\n" +
        "Команды для отмеченных: {0}\tCommands for checked ASICs: {0}\t命令目标：{0} 台已勾选矿机\tComandos para ASIC marcados: {0}\tComandos para ASICs marcados: {0}\tCommandes pour les ASIC cochés : {0}\n" +
        "Сбросьте фильтры: отметки скрыты\tClear filters to show checked ASICs\t请清除筛选以显示已勾选的矿机\tQuita los filtros para ver los ASIC marcados\tLimpe os filtros para ver os ASICs marcados\tEffacez les filtres pour voir les ASIC cochés\n" +
        "Отмечено: {0} · не все доступны\tChecked: {0} · some unavailable\t已勾选：{0} · 部分不可用\tMarcados: {0} · algunos no disponibles\tMarcados: {0} · alguns indisponíveis\tCochés : {0} · certains indisponibles\n" +
        "Отмечено: {0}\tChecked: {0}\t已勾选：{0}\tMarcados: {0}\tMarcados: {0}\tCochés : {0}\n" +
        "Отмечено: {0} · скрыто: {1}\tChecked: {0} · hidden: {1}\t已勾选：{0} · 隐藏：{1}\tMarcados: {0} · ocultos: {1}\tMarcados: {0} · ocultos: {1}\tCochés : {0} · masqués : {1}\n" +
        "Перезагрузить\tReboot\t重启\tReiniciar\tReiniciar\tRedémarrer\n" +
        "Остановить майнинг\tStop mining\t停止挖矿\tDetener la minería\tParar mineração\tArrêter le minage\n" +
        "Вернуть заводскую прошивку\tRestore stock firmware\t恢复出厂固件\tRestaurar firmware de fábrica\tRestaurar firmware de fábrica\tRétablir le micrologiciel d’origine\n" +
        "Снимите отметки с недоступных или несовместимых ASIC\tDeselect offline or incompatible ASICs\t请取消勾选离线或不兼容的矿机\tDesmarca los ASIC desconectados o incompatibles\tDesmarque os ASICs offline ou incompatíveis\tDécochez les ASIC hors ligne ou incompatibles\n" +
        "Только отмеченные ASIC, видимые в таблице.\tOnly checked ASICs visible in the table.\t仅针对表中可见且已勾选的矿机。\tSolo los ASIC marcados y visibles en la tabla.\tApenas os ASICs marcados e visíveis na tabela.\tUniquement les ASIC cochés et visibles dans le tableau.\n" +
        "Готово\tDone\t完成\tListo\tConcluir\tTerminé\n" +
        "drasato — диапазоны · {0}\tdrasato — Ranges · {0}\tdrasato — 地址范围 · {0}\tdrasato — Rangos · {0}\tdrasato — Intervalos · {0}\tdrasato — Plages · {0}\n" +
        "IP или диапазон IP-IP · для группы «{0}»\tIP or IP range (IP-IP) · group “{0}”\tIP 或 IP 范围（IP-IP）·“{0}”组\tIP o rango de IP (IP-IP) · grupo «{0}»\tIP ou intervalo de IPs (IP-IP) · grupo “{0}”\tIP ou plage d’IP (IP-IP) · groupe « {0} »\n" +
        "\n" +
        "# Status, map and scan progress\n" +
        "В работе\tRunning\t运行中\tEn marcha\tEm operação\tEn service\n" +
        "Внимание\tWarning\t告警\tAlerta\tAtenção\tAlerte\n" +
        "Нет связи\tOffline\t离线\tSin conexión\tOffline\tHors ligne\n" +
        "Нет данных\tNo data\t无数据\tSin datos\tSem dados\tAucune donnée\n" +
        "Перегрев\tOverheating\t过热\tSobrecalentamiento\tSuperaquecimento\tSurchauffe\n" +
        "Нет хешрейта\tNo hashrate\t无算力\tSin tasa de hash\tSem hashrate\tAucun taux de hachage\n" +
        "Стоит вент.\tFan stopped\t风扇停转\tVentilador parado\tVentilador parado\tVentilateur à l’arrêt\n" +
        "Все статусы\tAll statuses\t所有状态\tTodos los estados\tTodos os estados\tTous les états\n" +
        "Все проблемы\tAll issues\t所有问题\tTodos los problemas\tTodos os problemas\tTous les problèmes\n" +
        "Все ASIC\tAll ASICs\t所有矿机\tTodos los ASIC\tTodos os ASICs\tTous les ASIC\n" +
        "Суммарный хешрейт\tTotal hashrate\t总算力\tTasa de hash total\tHashrate total\tTaux de hachage total\n" +
        "Состояние парка\tFleet status\t矿机状态\tEstado de la flota\tEstado da frota\tÉtat du parc\n" +
        "Текущий фильтр\tCurrent filter\t当前筛选\tFiltro actual\tFiltro atual\tFiltre actif\n" +
        "Проблемы: {0:N0}\\r\\nНет связи: {1:N0}  ·  Внимание: {2:N0}\tIssues: {0:N0}\\r\\nOffline: {1:N0}  ·  Warning: {2:N0}\t问题：{0:N0}\\r\\n离线：{1:N0}  ·  告警：{2:N0}\tProblemas: {0:N0}\\r\\nSin conexión: {1:N0}  ·  Alerta: {2:N0}\tProblemas: {0:N0}\\r\\nOffline: {1:N0}  ·  Atenção: {2:N0}\tProblèmes : {0:N0}\\r\\nHors ligne : {1:N0}  ·  Alerte : {2:N0}\n" +
        "Проблемы в парке    {0:N0}\tFleet issues    {0:N0}\t矿机问题    {0:N0}\tProblemas de la flota    {0:N0}\tProblemas na frota    {0:N0}\tProblèmes du parc    {0:N0}\n" +
        "Карта сети\tNetwork map\t网络地图\tMapa de red\tMapa da rede\tCarte réseau\n" +
        "Выбор диапазона: клавиши со стрелками и Enter. Все диапазоны: клавиша меню.\tUse the arrow keys and Enter to select a range. Press the Menu key to show all ranges.\t使用方向键和回车选择范围。按菜单键显示所有范围。\tUsa las flechas e Intro para seleccionar un rango. La tecla Menú muestra todos los rangos.\tUse as setas e Enter para selecionar um intervalo. A tecla Menu mostra todos os intervalos.\tUtilisez les flèches et Entrée pour choisir une plage. La touche Menu affiche toutes les plages.\n" +
        "+{0} диапаз.\t+{0} ranges\t+{0} 个范围\t+{0} rangos\t+{0} intervalos\t+{0} plages\n" +
        "Нет включённых диапазонов\tNo enabled ranges\t未启用地址范围\tNo hay rangos activos\tNão há intervalos ativos\tAucune plage active\n" +
        "{0} пробл.\t{0} issues\t{0} 个问题\t{0} problemas\t{0} problemas\t{0} problèmes\n" +
        "Открыть все диапазоны\tShow all ranges\t显示所有范围\tMostrar todos los rangos\tMostrar todos os intervalos\tAfficher toutes les plages\n" +
        "{0} — {1:N0} ASIC, {2:N0} пробл.\\nНажмите для фильтрации\t{0} — {1:N0} ASICs, {2:N0} issues\\nClick to filter\t{0} — {1:N0} 台矿机，{2:N0} 个问题\\n点击筛选\t{0} — {1:N0} ASIC, {2:N0} problemas\\nHaz clic para filtrar\t{0} — {1:N0} ASICs, {2:N0} problemas\\nClique para filtrar\t{0} — {1:N0} ASIC, {2:N0} problèmes\\nCliquez pour filtrer\n" +
        "Все диапазоны\tAll ranges\t所有范围\tTodos los rangos\tTodos os intervalos\tToutes les plages\n" +
        "Добавьте диапазон и нажмите «Сканирование диапазонов».\tAdd a range and click “Scan ranges”.\t请添加范围，然后点击“扫描地址范围”。\tAñade un rango y pulsa «Escanear rangos».\tAdicione um intervalo e clique em “Varrer intervalos”.\tAjoutez une plage, puis cliquez sur « Scanner les plages ».\n" +
        "Группа «{0}» выбрана. Нажмите «Сканирование диапазонов».\tGroup “{0}” selected. Click “Scan ranges”.\t已选择“{0}”组。请点击“扫描地址范围”。\tGrupo «{0}» seleccionado. Pulsa «Escanear rangos».\tGrupo “{0}” selecionado. Clique em “Varrer intervalos”.\tGroupe « {0} » sélectionné. Cliquez sur « Scanner les plages ».\n" +
        "Демо закрыто. Для поиска нажмите «Сканирование диапазонов».\tDemo closed. Click “Scan ranges” to find ASICs.\t已退出演示。点击“扫描地址范围”查找矿机。\tDemo cerrada. Pulsa «Escanear rangos» para buscar ASIC.\tDemo encerrada. Clique em “Varrer intervalos” para buscar ASICs.\tDémo fermée. Cliquez sur « Scanner les plages » pour trouver des ASIC.\n" +
        "Обход: {0:HH:mm:ss}\tLast scan: {0:HH:mm:ss}\t上次扫描：{0:HH:mm:ss}\tÚltimo escaneo: {0:HH:mm:ss}\tÚltima varredura: {0:HH:mm:ss}\tDernier scan : {0:HH:mm:ss}\n" +
        "Обход: —\tLast scan: —\t上次扫描：—\tÚltimo escaneo: —\tÚltima varredura: —\tDernier scan : —\n" +
        "Укажите IP или диапазон IP-IP.\tEnter an IP or an IP range (IP-IP).\t请输入 IP 或 IP 范围（IP-IP）。\tIntroduce una IP o un rango de IP (IP-IP).\tInforme um IP ou um intervalo de IPs (IP-IP).\tSaisissez une IP ou une plage d’IP (IP-IP).\n" +
        "Диапазон: максимум 256 адресов, по возрастанию.\tA range can contain up to 256 addresses in ascending order.\t一个范围最多可包含 256 个按升序排列的地址。\tEl rango admite hasta 256 direcciones, en orden ascendente.\tO intervalo aceita até 256 endereços em ordem crescente.\tUne plage peut contenir jusqu’à 256 adresses par ordre croissant.\n" +
        "Разрешены только RFC1918 IPv4.\tOnly RFC 1918 IPv4 addresses are allowed.\t仅允许 RFC 1918 IPv4 地址。\tSolo se permiten direcciones IPv4 de RFC 1918.\tSó são permitidos endereços IPv4 da RFC 1918.\tSeules les adresses IPv4 définies par la RFC 1918 sont autorisées.\n" +
        "Нужен частный IPv4: 10.x.x.x, 172.16–31.x.x или 192.168.x.x (RFC1918).\tEnter a private IPv4 address: 10.x.x.x, 172.16–31.x.x or 192.168.x.x (RFC 1918).\t请输入私有 IPv4 地址：10.x.x.x、172.16–31.x.x 或 192.168.x.x（RFC 1918）。\tIntroduce una IPv4 privada: 10.x.x.x, 172.16–31.x.x o 192.168.x.x (RFC 1918).\tInforme um IPv4 privado: 10.x.x.x, 172.16–31.x.x ou 192.168.x.x (RFC 1918).\tSaisissez une IPv4 privée : 10.x.x.x, 172.16–31.x.x ou 192.168.x.x (RFC 1918).\n" +
        "Отметьте хотя бы один диапазон.\tEnable at least one range.\t请至少启用一个范围。\tActiva al menos un rango.\tAtive pelo menos um intervalo.\tActivez au moins une plage.\n" +
        "В отмеченной строке не указан IP или диапазон.\tA checked row has no IP or range.\t有已勾选的行未填写 IP 或范围。\tHay una fila marcada sin IP ni rango.\tHá uma linha marcada sem IP nem intervalo.\tUne ligne cochée ne contient ni IP ni plage.\n" +
        "За один поиск — максимум 4096 уникальных адресов.\tA scan can include up to 4096 unique addresses.\t一次扫描最多可包含 4096 个不同地址。\tCada escaneo admite hasta 4096 direcciones únicas.\tCada varredura aceita até 4096 endereços exclusivos.\tUn scan peut inclure jusqu’à 4096 adresses distinctes.\n" +
        "Неверное количество групп.\tInvalid number of groups.\t组数无效。\tNúmero de grupos no válido.\tNúmero de grupos inválido.\tNombre de groupes non valide.\n" +
        "Неверное имя группы или список диапазонов.\tInvalid group name or list of ranges.\t组名或范围列表无效。\tNombre de grupo o lista de rangos no válidos.\tNome do grupo ou lista de intervalos inválida.\tNom du groupe ou liste des plages non valide.\n" +
        "\n" +
        "Сканирование не запущено: {0}\tScan did not start: {0}\t未能启动扫描：{0}\tNo se inició el escaneo: {0}\tA varredura não começou: {0}\tLe scan n’a pas démarré : {0}\n" +
        "Сканирование: {0} / {1} IP · найдено: {2}\tScanning: {0} / {1} IPs · found: {2}\t扫描：{0} / {1} 个 IP · 已发现：{2}\tEscaneo: {0} / {1} IP · encontrados: {2}\tVarredura: {0} / {1} IPs · encontrados: {2}\tScan : {0} / {1} IP · détectés : {2}\n" +
        "Сканирование завершено\tScan complete\t扫描完成\tEscaneo completado\tVarredura concluída\tScan terminé\n" +
        "Сканирование остановлено\tScan stopped\t扫描停止\tEscaneo detenido\tVarredura interrompida\tScan arrêté\n" +
        "Сканирование прервано: {0}\tScan interrupted: {0}\t扫描中断：{0}\tEscaneo interrumpido: {0}\tVarredura interrompida: {0}\tScan interrompu : {0}\n" +
        "{0}. Проверено {1} / {2} IP · найдено: {3}.\t{0}. Checked {1} / {2} IPs · found: {3}.\t{0}。已检查 {1} / {2} 个 IP · 已发现：{3}。\t{0}. Comprobadas: {1} / {2} IP · encontrados: {3}.\t{0}. Verificados: {1} / {2} IPs · encontrados: {3}.\t{0}. IP vérifiées : {1} / {2} · ASIC détectés : {3}.\n" +
        "Автообновление: {0} / {1} ASIC\tAuto-refresh: {0} / {1} ASICs\t自动刷新：{0} / {1} 台矿机\tActualización automática: {0} / {1} ASIC\tAtualização automática: {0} / {1} ASICs\tActualisation automatique : {0} / {1} ASIC\n" +
        "Автообновление: {0:HH:mm:ss} · {1} / {2} ASIC на связи\tAuto-refresh: {0:HH:mm:ss} · {1} / {2} ASICs online\t自动刷新：{0:HH:mm:ss} · {1} / {2} 台矿机在线\tActualización automática: {0:HH:mm:ss} · {1} / {2} ASIC en línea\tAtualização automática: {0:HH:mm:ss} · {1} / {2} ASICs online\tActualisation automatique : {0:HH:mm:ss} · {1} / {2} ASIC en ligne\n" +
        "Автообновление: ошибка — {0}\tAuto-refresh failed: {0}\t自动刷新失败：{0}\tError de actualización automática: {0}\tFalha na atualização automática: {0}\tÉchec de l’actualisation automatique : {0}\n" +
        "Автообновление каждые 15 с\tAuto-refresh every 15 s\t每 15 秒自动刷新一次\tActualización automática cada 15 s\tAtualização automática a cada 15 s\tActualisation automatique toutes les 15 s\n" +
        "Сканирование / автообновление\tScan / auto-refresh\t扫描 / 自动刷新\tEscaneo / actualización automática\tVarredura / atualização automática\tScan / actualisation automatique\n" +
        "ASIC ещё не найдены\tNo ASICs found yet\t尚未发现矿机\tAún no se han encontrado ASIC\tAinda não foram encontrados ASICs\tAucun ASIC détecté pour l’instant\n" +
        "Ещё точки: {0} / {1}\tMore points: {0} / {1}\t更多点位：{0} / {1}\tMás puntos: {0} / {1}\tMais pontos: {0} / {1}\tAutres points : {0} / {1}\n" +
        "Не удалось сохранить язык: {0}\tCould not save the language: {0}\t无法保存语言设置：{0}\tNo se pudo guardar el idioma: {0}\tNão foi possível salvar o idioma: {0}\tImpossible d’enregistrer la langue : {0}\n" +
        "Язык изменён.\tLanguage changed.\t语言已更改。\tIdioma cambiado.\tIdioma alterado.\tLangue modifiée.\n" +
        "\n" +
        "# Table and device details\n" +
        "IP-адрес\tIP address\tIP 地址\tDirección IP\tEndereço IP\tAdresse IP\n" +
        "Статус\tStatus\t状态\tEstado\tEstado\tÉtat\n" +
        "Модель\tModel\t型号\tModelo\tModelo\tModèle\n" +
        "Контрольная плата\tControl board\t控制板\tPlaca de control\tPlaca de controle\tCarte de contrôle\n" +
        "Чипов на плате\tChips per board\t每块板的芯片数\tChips por placa\tChips por placa\tPuces par carte\n" +
        "Прошивка\tFirmware\t固件\tFirmware\tFirmware\tMicrologiciel\n" +
        "Мгн. TH/s\tNow, TH/s\t实时 TH/s\tActual, TH/s\tAtual, TH/s\tInstant., TH/s\n" +
        "Ср. TH/s\tAvg., TH/s\t平均 TH/s\tMed., TH/s\tMéd., TH/s\tMoy., TH/s\n" +
        "Время работы\tUptime\t运行时间\tTiempo activo\tTempo ativo\tUptime\n" +
        "Температура\tTemperature\t温度\tTemperatura\tTemperatura\tTempérature\n" +
        "Макс. °C\tMax. °C\t最高 °C\tMáx. °C\tMáx. °C\tMax. °C\n" +
        "Вентиляторы\tFans\t风扇\tVentiladores\tVentiladores\tVentilateurs\n" +
        "Мощность, Вт\tPower, W\t功率，W\tPotencia, W\tPotência, W\tPuissance, W\n" +
        "Эффективность, Дж/TH\tEfficiency, J/TH\t能效，J/TH\tEficiencia, J/TH\tEficiência, J/TH\tEfficacité, J/TH\n" +
        "Пул {0}\tPool {0}\t矿池 {0}\tPool {0}\tPool {0}\tPool {0}\n" +
        "Воркер {0}\tWorker {0}\t矿工 {0}\tWorker {0}\tWorker {0}\tWorker {0}\n" +
        "Воркеры\tWorkers\t矿工\tWorkers\tWorkers\tWorkers\n" +
        "Хешрейт\tHashrate\t算力\tTasa de hash\tHashrate\tTaux de hachage\n" +
        "Ответ: {0:HH:mm:ss}\tLast reply: {0:HH:mm:ss}\t上次响应：{0:HH:mm:ss}\tÚltima respuesta: {0:HH:mm:ss}\tÚltima resposta: {0:HH:mm:ss}\tDernière réponse : {0:HH:mm:ss}\n" +
        "Средний хешрейт: {0}\tAverage hashrate: {0}\t平均算力：{0}\tTasa de hash media: {0}\tHashrate médio: {0}\tTaux de hachage moyen : {0}\n" +
        "{0:0}д {1:00}:{2:00}\t{0:0}d {1:00}:{2:00}\t{0:0} 天 {1:00}:{2:00}\t{0:0} d {1:00}:{2:00}\t{0:0} d {1:00}:{2:00}\t{0:0} j {1:00}:{2:00}\n" +
        "{0} шт.\t{0} units\t{0} 块\t{0} unidades\t{0} unidades\t{0} unités\n" +
        "чипы {0:0.#}°\tchips {0:0.#}°\t芯片 {0:0.#}°\tchips {0:0.#}°\tchips {0:0.#}°\tpuces {0:0.#}°\n" +
        "\n" +
        "# Device actions and firmware dialogs\n" +
        "Удалить прошивку…\tRemove firmware…\t移除固件…\tQuitar firmware…\tRemover firmware…\tSupprimer le micrologiciel…\n" +
        "Установить прошивку\tInstall firmware\t安装固件\tInstalar firmware\tInstalar firmware\tInstaller le micrologiciel\n" +
        "Первая установка на совместимую заводскую прошивку.\tFirst installation on a compatible stock firmware.\t在兼容的出厂固件上进行首次安装。\tPrimera instalación sobre un firmware de fábrica compatible.\tPrimeira instalação sobre um firmware de fábrica compatível.\tPremière installation sur un micrologiciel d’origine compatible.\n" +
        "Перезагрузка\tReboot\t重启\tReinicio\tReinicialização\tRedémarrage\n" +
        "Остановка майнинга\tStop mining\t停止挖矿\tDetener la minería\tParar mineração\tArrêter le minage\n" +
        "Установка прошивки\tFirmware installation\t安装固件\tInstalación de firmware\tInstalação de firmware\tInstallation du micrologiciel\n" +
        "Обновление прошивки\tFirmware update\t更新固件\tActualización de firmware\tAtualização de firmware\tMise à jour du micrologiciel\n" +
        "Удаление прошивки\tFirmware removal\t移除固件\tEliminación de firmware\tRemoção de firmware\tSuppression du micrologiciel\n" +
        "Возврат к заводской прошивке\tRestore stock firmware\t恢复出厂固件\tRestaurar firmware de fábrica\tRestaurar firmware de fábrica\tRétablir le micrologiciel d’origine\n" +
        "ASIC временно пропадут из сети.\tThe ASICs will go offline briefly.\t矿机将暂时离线。\tLos ASIC quedarán sin conexión temporalmente.\tOs ASICs ficarão offline por alguns instantes.\tLes ASIC seront temporairement hors ligne.\n" +
        "Майнинг остановится. Электропитание останется включённым.\tMining will stop. Power will stay on.\t挖矿将停止，但设备仍会通电。\tLa minería se detendrá. La alimentación seguirá conectada.\tA mineração será interrompida. A alimentação continuará ligada.\tLe minage s’arrêtera. L’alimentation restera active.\n" +
        "drasato — выберите архив прошивки\tdrasato — Select firmware archive\tdrasato — 选择固件压缩包\tdrasato — Selecciona el archivo de firmware\tdrasato — Selecione o arquivo de firmware\tdrasato — Sélectionner l’archive du micrologiciel\n" +
        "Архивы прошивки (*.tar.gz)|*.tar.gz|Все файлы (*.*)|*.*\tFirmware archives (*.tar.gz)|*.tar.gz|All files (*.*)|*.*\t固件压缩包 (*.tar.gz)|*.tar.gz|所有文件 (*.*)|*.*\tArchivos de firmware (*.tar.gz)|*.tar.gz|Todos los archivos (*.*)|*.*\tArquivos de firmware (*.tar.gz)|*.tar.gz|Todos os arquivos (*.*)|*.*\tArchives du micrologiciel (*.tar.gz)|*.tar.gz|Tous les fichiers (*.*)|*.*\n" +
        "Проверяем архив: {0}…\tChecking archive: {0}…\t正在检查压缩包：{0}…\tComprobando archivo: {0}…\tVerificando arquivo: {0}…\tVérification de l’archive : {0}…\n" +
        "Выбор архива отменён.\tArchive selection canceled.\t已取消选择压缩包。\tSelección de archivo cancelada.\tSeleção de arquivo cancelada.\tSélection de l’archive annulée.\n" +
        "Файл: {0}\\r\\nВерсия: {1}\\r\\nASIC перезагрузится. Текущие настройки могут измениться.\tFile: {0}\\r\\nVersion: {1}\\r\\nThe ASIC will reboot. Current settings may change.\t文件：{0}\\r\\n版本：{1}\\r\\n矿机将重启，当前设置可能会变化。\tArchivo: {0}\\r\\nVersión: {1}\\r\\nEl ASIC se reiniciará. La configuración actual puede cambiar.\tArquivo: {0}\\r\\nVersão: {1}\\r\\nO ASIC será reiniciado. As configurações atuais podem mudar.\tFichier : {0}\\r\\nVersion : {1}\\r\\nL’ASIC redémarrera. Les paramètres actuels pourraient changer.\n" +
        "Операция отменена. Прошивка не менялась.\tOperation canceled. Firmware was not changed.\t操作已取消，固件未更改。\tOperación cancelada. El firmware no ha cambiado.\tOperação cancelada. O firmware não foi alterado.\tOpération annulée. Le micrologiciel n’a pas été modifié.\n" +
        "Запись не началась: {0}\tWriting did not start: {0}\t未开始写入：{0}\tNo se inició la escritura: {0}\tA gravação não começou: {0}\tL’écriture n’a pas démarré : {0}\n" +
        "Временный архив не удалось убрать.\tThe temporary archive could not be removed.\t无法删除临时压缩包。\tNo se pudo eliminar el archivo temporal.\tNão foi possível remover o arquivo temporário.\tImpossible de supprimer l’archive temporaire.\n" +
        "Для заводской Bitmain нужен архив первой установки (*-install.tar.gz).\tStock Bitmain requires a first-install archive (*-install.tar.gz).\tBitmain 出厂固件需要首次安装包（*-install.tar.gz）。\tEl firmware de fábrica de Bitmain requiere un archivo de primera instalación (*-install.tar.gz).\tO firmware de fábrica da Bitmain requer um arquivo de primeira instalação (*-install.tar.gz).\tLe micrologiciel d’origine Bitmain nécessite une archive de première installation (*-install.tar.gz).\n" +
        "drasato — данные архива\tdrasato — Archive details\tdrasato — 压缩包信息\tdrasato — Datos del archivo\tdrasato — Dados do arquivo\tdrasato — Informations sur l’archive\n" +
        "Исходное имя пакета\tOriginal package name\t原始安装包名称\tNombre original del paquete\tNome original do pacote\tNom d’origine du paquet\n" +
        "Продолжить\tContinue\t继续\tContinuar\tContinuar\tContinuer\n" +
        "В архиве нет данных, по которым можно восстановить имя. Введите исходное имя пакета. Сам файл переименовывать не нужно.\tThe archive does not contain its original name. Enter the original package name; do not rename the file itself.\t压缩包未提供原始名称。请输入原始安装包名称，无需重命名文件。\tEl archivo no contiene su nombre original. Introduce el nombre original del paquete; no hace falta cambiar el nombre del archivo.\tO arquivo não contém o nome original. Informe o nome original do pacote; não é preciso renomear o arquivo.\tL’archive ne contient pas son nom d’origine. Saisissez le nom d’origine du paquet, sans renommer le fichier.\n" +
        "Например: {0}\tFor example: {0}\t例如：{0}\tPor ejemplo: {0}\tPor exemplo: {0}\tPar exemple : {0}\n" +
        "ASIC перезапустится с заводской прошивкой Bitmain. Текущие настройки могут быть потеряны.\tThe ASIC will restart with stock Bitmain firmware. Current settings may be lost.\t矿机将使用 Bitmain 出厂固件重启，当前设置可能会丢失。\tEl ASIC se reiniciará con el firmware de fábrica de Bitmain. Se puede perder la configuración actual.\tO ASIC será reiniciado com o firmware de fábrica da Bitmain. As configurações atuais podem ser perdidas.\tL’ASIC redémarrera avec le micrologiciel d’origine Bitmain. Les paramètres actuels pourraient être perdus.\n" +
        "Пароль устройства\tDevice password\t设备密码\tContraseña del dispositivo\tSenha do dispositivo\tMot de passe de l’appareil\n" +
        "Логин устройства\tDevice username\t设备用户名\tUsuario del dispositivo\tUsuário do dispositivo\tNom d’utilisateur de l’appareil\n" +
        "Подтверждаю: плата AML, загрузка NAND\tI confirm: AML board, NAND boot\t我确认：AML 控制板，NAND 启动\tConfirmo: placa AML, arranque NAND\tConfirmo: placa AML, inicialização por NAND\tJe confirme : carte AML, démarrage sur NAND\n" +
        "Имитировать\tSimulate\t模拟\tSimular\tSimular\tSimuler\n" +
        "Выполнить\tRun\t执行\tEjecutar\tExecutar\tExécuter\n" +
        "Будет затронуто ASIC: {0}\tASICs affected: {0}\t将影响的矿机：{0}\tASIC afectados: {0}\tASICs afetados: {0}\tASIC concernés : {0}\n" +
        "Адреса выбранных ASIC\tSelected ASIC addresses\t所选矿机的地址\tDirecciones de los ASIC seleccionados\tEndereços dos ASICs selecionados\tAdresses des ASIC sélectionnés\n" +
        "Демо: команда не отправляется.\tDemo: no command will be sent.\t演示：不会发送命令。\tDemo: no se enviará el comando.\tDemo: o comando não será enviado.\tDémo : aucune commande ne sera envoyée.\n" +
        "Логин веб-интерфейса ASIC\tASIC web interface username\t矿机网页用户名\tUsuario de la interfaz web del ASIC\tUsuário da interface web do ASIC\tIdentifiant de l’interface web de l’ASIC\n" +
        "Пароль веб-интерфейса ASIC\tASIC web interface password\t矿机网页密码\tContraseña de la interfaz web del ASIC\tSenha da interface web do ASIC\tMot de passe de l’interface web de l’ASIC\n" +
        "Общий пароль веб-интерфейса выбранных ASIC\tShared web interface password for the selected ASICs\t所选矿机的通用网页密码\tContraseña común para la interfaz web de los ASIC seleccionados\tSenha comum da interface web dos ASICs selecionados\tMot de passe commun aux interfaces web des ASIC sélectionnés\n" +
        "Демо: «{0}». Сетевых запросов не было.\tDemo: “{0}”. No network requests were made.\t演示：“{0}”。未发出网络请求。\tDemo: «{0}». No se hicieron solicitudes de red.\tDemo: “{0}”. Nenhuma solicitação de rede foi feita.\tDémo : « {0} ». Aucune requête réseau n’a été envoyée.\n" +
        "Сетевых запросов не было.\tNo network requests were made.\t未发出网络请求。\tNo se hicieron solicitudes de red.\tNenhuma solicitação de rede foi feita.\tAucune requête réseau n’a été envoyée.\n" +
        "drasato — выберите оригинальный ZIP HashCore Toolkit 1.7.5 для Windows\tdrasato — Select original HashCore Toolkit 1.7.5 ZIP for Windows\tdrasato — 选择原版 HashCore Toolkit 1.7.5 Windows ZIP\tdrasato — Selecciona el ZIP original de HashCore Toolkit 1.7.5 para Windows\tdrasato — Selecione o ZIP original do HashCore Toolkit 1.7.5 para Windows\tdrasato — Sélectionner le ZIP d’origine de HashCore Toolkit 1.7.5 pour Windows\n" +
        "Переносимый ZIP (*.zip)|*.zip\tPortable ZIP (*.zip)|*.zip\t便携版 ZIP (*.zip)|*.zip\tZIP portátil (*.zip)|*.zip\tZIP portátil (*.zip)|*.zip\tZIP portable (*.zip)|*.zip\n" +
        "Не удалось загрузить официальный модуль прошивки. Указать уже скачанный ZIP Windows Portable 1.7.5?\tCould not download the official firmware module. Select a previously downloaded Windows Portable 1.7.5 ZIP?\t无法下载官方固件模块。是否选择已下载的 Windows Portable 1.7.5 ZIP？\tNo se pudo descargar el módulo oficial de firmware. ¿Seleccionar un ZIP Windows Portable 1.7.5 ya descargado?\tNão foi possível baixar o módulo oficial de firmware. Selecionar um ZIP Windows Portable 1.7.5 já baixado?\tImpossible de télécharger le module officiel. Sélectionner un ZIP Windows Portable 1.7.5 déjà téléchargé ?\n" +
        "drasato — модуль прошивки\tdrasato — Firmware module\tdrasato — 固件模块\tdrasato — Módulo de firmware\tdrasato — Módulo de firmware\tdrasato — Module de micrologiciel\n" +
        "{0}: Демо: «{1}». Сетевых запросов не было, файлы не изменены.\t{0}: Demo: “{1}”. No network requests were made and no files were changed.\t{0}：演示：“{1}”。未发出网络请求，也未修改文件。\t{0}: Demo: «{1}». No se hicieron solicitudes de red ni se modificaron archivos.\t{0}: Demo: “{1}”. Nenhuma solicitação de rede foi feita e nenhum arquivo foi alterado.\t{0} : Démo : « {1} ». Aucune requête réseau n’a été envoyée et aucun fichier n’a été modifié.\n" +
        "Результат не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было.\tThe result was not confirmed. Check the firmware after the ASIC restarts. No retry was attempted.\t结果未确认。请在矿机启动后检查固件。未自动重试。\tNo se confirmó el resultado. Comprueba el firmware tras el reinicio del ASIC. No hubo reintentos automáticos.\tO resultado não foi confirmado. Verifique o firmware após a inicialização do ASIC. Não houve nova tentativa automática.\tLe résultat n’a pas été confirmé. Vérifiez le micrologiciel après le redémarrage de l’ASIC. Aucune nouvelle tentative automatique n’a été effectuée.\n" +
        "{0}% этапа\t{0}% of this step\t当前步骤 {0}%\t{0}% de esta fase\t{0}% desta etapa\t{0} % de cette étape\n" +
        "Подготавливаем модуль прошивки\tPreparing the firmware module\t正在准备固件模块\tPreparando el módulo de firmware\tPreparando o módulo de firmware\tPréparation du module de micrologiciel\n" +
        "{0}: модуль прошивки не подключён. Запись не началась.\t{0}: The firmware module was not loaded. Writing did not start.\t{0}：未加载固件模块，未开始写入。\t{0}: No se cargó el módulo de firmware. No se inició la escritura.\t{0}: O módulo de firmware não foi carregado. A gravação não começou.\t{0} : Le module de micrologiciel n’a pas été chargé. L’écriture n’a pas démarré.\n" +
        "Ожидаем ASIC и читаем версию после перезапуска\tWaiting for the ASIC to restart before reading its firmware version\t等待矿机重启后读取固件版本\tEsperando el reinicio del ASIC para leer la versión de firmware\tAguardando o ASIC reiniciar para ler a versão do firmware\tAttente du redémarrage de l’ASIC avant de lire la version du micrologiciel\n" +
        "{0}: принято {1} из {2}.\t{0}: accepted by {1} of {2}.\t{0}：{2} 台中有 {1} 台已接受。\t{0}: aceptado por {1} de {2}.\t{0}: aceito por {1} de {2}.\t{0} : accepté par {1} appareils sur {2}.\n" +
        "ASIC не принял пароль. Запись не началась.\tThe ASIC rejected the password. Writing did not start.\t矿机拒绝了密码，未开始写入。\tEl ASIC rechazó la contraseña. No se inició la escritura.\tO ASIC rejeitou a senha. A gravação não começou.\tL’ASIC a refusé le mot de passe. L’écriture n’a pas démarré.\n" +
        "Не удалось подтвердить ASIC или проверить вход. Запись не началась.\tCould not verify the ASIC or sign-in. Writing did not start.\t无法确认矿机或验证登录，未开始写入。\tNo se pudo verificar el ASIC o el acceso. No se inició la escritura.\tNão foi possível confirmar o ASIC ou o login. A gravação não começou.\tImpossible de confirmer l’ASIC ou la connexion. L’écriture n’a pas démarré.\n" +
        "Проверяем вход на выбранный ASIC\tChecking sign-in on the selected ASIC\t正在验证所选矿机的登录\tVerificando el acceso al ASIC seleccionado\tVerificando o acesso ao ASIC selecionado\tVérification de la connexion à l’ASIC sélectionné\n" +
        "Стандартные данные не подошли. Введите логин и пароль Bitmain.\tThe default credentials were rejected. Enter the Bitmain username and password.\t默认凭据不正确。请输入 Bitmain 用户名和密码。\tSe rechazaron las credenciales predeterminadas. Introduce el usuario y la contraseña de Bitmain.\tAs credenciais padrão foram rejeitadas. Informe o usuário e a senha da Bitmain.\tLes identifiants par défaut ont été refusés. Saisissez le nom d’utilisateur et le mot de passe Bitmain.\n" +
        "Стандартный пароль не подошёл. Введите пароль VNISH.\tThe default password was rejected. Enter the VNISH password.\t默认密码不正确。请输入 VNISH 密码。\tSe rechazó la contraseña predeterminada. Introduce la contraseña de VNISH.\tA senha padrão foi rejeitada. Informe a senha da VNISH.\tLe mot de passe par défaut a été refusé. Saisissez le mot de passe VNISH.\n" +
        "\n" +
        "# Authentication and command results\n" +
        "Модель, серийный номер или прошивка ASIC больше не совпадают с выбранным устройством. Команда не отправлена.\tThe ASIC model, serial number, or firmware no longer matches the selected device. No command was sent.\t矿机型号、序列号或固件已不匹配所选设备。未发送命令。\tEl modelo, el número de serie o el firmware del ASIC ya no coinciden con el dispositivo seleccionado. No se envió el comando.\tO modelo, o número de série ou o firmware do ASIC já não correspondem ao dispositivo selecionado. Nenhum comando foi enviado.\tLe modèle, le numéro de série ou le micrologiciel de l’ASIC ne correspond plus à l’appareil sélectionné. Aucune commande n’a été envoyée.\n" +
        "HashCore не поддерживает операцию для этого ASIC (Action not supported).\tHashCore does not support this operation for the selected ASIC.\tHashCore 不支持在所选矿机上执行此操作。\tHashCore no admite esta operación para el ASIC seleccionado.\tO HashCore não suporta esta operação para o ASIC selecionado.\tHashCore ne prend pas en charge cette opération pour l’ASIC sélectionné.\n" +
        "HashCore сообщил об ошибке операции на ASIC. Подробности в журнале.\tHashCore reported an operation error for the ASIC. See the log for details.\tHashCore 报告矿机操作失败，详情见日志。\tHashCore notificó un error en la operación del ASIC. Consulta el registro.\tO HashCore informou um erro na operação do ASIC. Consulte o registo.\tHashCore a signalé une erreur sur l’ASIC. Consultez le journal.\n" +
        "ASIC по-прежнему сообщает {0}; возврат на Bitmain не подтверждён. Автоповтора не было.\tThe ASIC still reports {0}; return to Bitmain is not confirmed. No retry was attempted.\t矿机仍报告 {0}；尚未确认恢复 Bitmain。未自动重试。\tEl ASIC sigue indicando {0}; no se ha confirmado el retorno a Bitmain. No hubo reintentos automáticos.\tO ASIC ainda indica {0}; o retorno para Bitmain não foi confirmado. Não houve nova tentativa automática.\tL’ASIC indique toujours {0} ; le retour à Bitmain n’est pas confirmé. Aucune nouvelle tentative automatique n’a été effectuée.\n" +
        "Результат команды неизвестен. Проверьте ASIC вручную; автоповтора не было.\tThe command result is unknown. Check the ASIC manually; no retry was attempted.\t命令结果未知。请手动检查矿机；未自动重试。\tSe desconoce el resultado del comando. Comprueba el ASIC manualmente; no hubo reintentos automáticos.\tO resultado do comando é desconhecido. Verifique o ASIC manualmente; não houve nova tentativa automática.\tLe résultat de la commande est inconnu. Vérifiez l’ASIC manuellement ; aucune nouvelle tentative automatique n’a été effectuée.\n" +
        "Допустим только частный IPv4-адрес ASIC.\tOnly a private ASIC IPv4 address is allowed.\t仅允许私有矿机 IPv4 地址。\tSolo se admite una dirección IPv4 privada del ASIC.\tSó é permitido um endereço IPv4 privado do ASIC.\tSeule une adresse IPv4 privée de l’ASIC est autorisée.\n" +
        "Укажите пароль ASIC.\tEnter the ASIC password.\t请输入矿机密码。\tIntroduce la contraseña del ASIC.\tInforme a senha do ASIC.\tSaisissez le mot de passe de l’ASIC.\n" +
        "Для этого ASIC уже выполняется команда.\tA command is already running on this ASIC.\t该矿机正在执行命令。\tYa se está ejecutando un comando en este ASIC.\tUm comando já está em execução neste ASIC.\tUne commande est déjà en cours sur cet ASIC.\n" +
        "Выберите пакет обновления S19k Pro / AML / NAND (*-update.tar.gz), а не пакет первой установки.\tSelect an S19k Pro / AML / NAND update package (*-update.tar.gz), not a first-install package.\t请选择 S19k Pro / AML / NAND 更新包（*-update.tar.gz），而非首次安装包。\tSelecciona un paquete de actualización S19k Pro / AML / NAND (*-update.tar.gz), no uno de primera instalación.\tSelecione um pacote de atualização S19k Pro / AML / NAND (*-update.tar.gz), não um de primeira instalação.\tSélectionnez un paquet de mise à jour S19k Pro / AML / NAND (*-update.tar.gz), pas un paquet de première installation.\n" +
        "Файл недоступен или не похож на пакет обновления (fw.tar.gz внутри).\tThe file is unavailable or is not an update package (which contains fw.tar.gz).\t文件不可用，或不是更新包（应包含 fw.tar.gz）。\tEl archivo no está disponible o no parece un paquete de actualización (debe contener fw.tar.gz).\tO arquivo não está disponível ou não parece ser um pacote de atualização (deve conter fw.tar.gz).\tLe fichier est inaccessible ou ne ressemble pas à un paquet de mise à jour (qui contient fw.tar.gz).\n" +
        "Не удалось подтвердить совместимый API устройства; пароль не отправлен.\tCould not verify a compatible device API; the password was not sent.\t无法确认设备具有兼容 API；未发送密码。\tNo se pudo confirmar una API compatible; no se envió la contraseña.\tNão foi possível confirmar uma API compatível; a senha não foi enviada.\tImpossible de confirmer une API compatible ; le mot de passe n’a pas été envoyé.\n" +
        "Для операции требуется S19k Pro / AML / NAND; пароль не отправлен.\tThis operation requires S19k Pro / AML / NAND; the password was not sent.\t此操作需要 S19k Pro / AML / NAND；未发送密码。\tLa operación requiere S19k Pro / AML / NAND; no se envió la contraseña.\tA operação exige S19k Pro / AML / NAND; a senha não foi enviada.\tCette opération nécessite un S19k Pro / AML / NAND ; le mot de passe n’a pas été envoyé.\n" +
        "Возврат проверен только для API 1.2.6 на S19k Pro / AML / NAND; пароль не отправлен.\tRestore is verified only for API 1.2.6 on S19k Pro / AML / NAND; the password was not sent.\t恢复操作仅验证了 S19k Pro / AML / NAND 的 API 1.2.6；未发送密码。\tLa restauración solo se ha verificado para la API 1.2.6 en S19k Pro / AML / NAND; no se envió la contraseña.\tA restauração só foi verificada para a API 1.2.6 no S19k Pro / AML / NAND; a senha não foi enviada.\tLa restauration n’a été vérifiée que pour l’API 1.2.6 sur S19k Pro / AML / NAND ; le mot de passe n’a pas été envoyé.\n" +
        "ASIC не принял пароль.\tThe ASIC rejected the password.\t矿机拒绝了密码。\tEl ASIC ha rechazado la contraseña.\tO ASIC rejeitou a senha.\tL’ASIC a refusé le mot de passe.\n" +
        "Вход временно заблокирован ASIC. Команда не отправлена.\tThe ASIC temporarily blocked sign-in. No command was sent.\t矿机暂时锁定了登录。未发送命令。\tEl ASIC bloqueó temporalmente el acceso. No se envió el comando.\tO ASIC bloqueou o acesso temporariamente. O comando não foi enviado.\tL’ASIC a temporairement bloqué la connexion. Aucune commande n’a été envoyée.\n" +
        "Авторизация не удалась (HTTP {0}). Команда не отправлена.\tSign-in failed (HTTP {0}). No command was sent.\t登录失败（HTTP {0}）。未发送命令。\tFalló el acceso (HTTP {0}). No se envió el comando.\tFalha no acesso (HTTP {0}). O comando não foi enviado.\tÉchec de la connexion (HTTP {0}). Aucune commande n’a été envoyée.\n" +
        "ASIC не вернул корректный токен. Команда не отправлена.\tThe ASIC did not return a valid token. No command was sent.\t矿机未返回有效令牌。未发送命令。\tEl ASIC no devolvió un token válido. No se envió el comando.\tO ASIC não retornou um token válido. O comando não foi enviado.\tL’ASIC n’a pas renvoyé de jeton valide. Aucune commande n’a été envoyée.\n" +
        "Нет корректного ответа при авторизации. Команда не отправлена.\tSign-in returned no valid response. No command was sent.\t登录未收到有效响应。未发送命令。\tEl acceso no devolvió una respuesta válida. No se envió el comando.\tO acesso não retornou uma resposta válida. O comando não foi enviado.\tLa connexion n’a pas reçu de réponse valide. Aucune commande n’a été envoyée.\n" +
        "ASIC отклонил авторизацию команды.\tThe ASIC refused to authorize the command.\t矿机拒绝授权执行命令。\tEl ASIC rechazó la autorización del comando.\tO ASIC recusou a autorização do comando.\tL’ASIC a refusé l’autorisation de la commande.\n" +
        "ASIC отклонил возврат к штатной прошивке (HTTP 400).\tThe ASIC refused to restore its stock firmware (HTTP 400).\t矿机拒绝恢复出厂固件（HTTP 400）。\tEl ASIC rechazó la restauración del firmware de fábrica (HTTP 400).\tO ASIC recusou a restauração do firmware de fábrica (HTTP 400).\tL’ASIC a refusé le rétablissement du micrologiciel d’origine (HTTP 400).\n" +
        "ASIC не принял команду (HTTP {0}).\tThe ASIC did not accept the command (HTTP {0}).\t矿机未接受命令（HTTP {0}）。\tEl ASIC no aceptó el comando (HTTP {0}).\tO ASIC não aceitou o comando (HTTP {0}).\tL’ASIC n’a pas accepté la commande (HTTP {0}).\n" +
        "ASIC принял остановку майнинга; питание не отключается.\tThe ASIC accepted the stop-mining command; power stays on.\t矿机接受了停止挖矿命令，电源不会关闭。\tEl ASIC aceptó detener la minería; la alimentación sigue conectada.\tO ASIC aceitou parar a mineração; a alimentação continua ligada.\tL’ASIC a accepté d’arrêter le minage ; l’alimentation reste active.\n" +
        "ASIC ответил: перезагрузка через {0} сек. Проверьте результат после запуска.\tThe ASIC says it will reboot in {0} s. Check the result after it restarts.\t矿机响应：将在 {0} 秒后重启。请在启动后检查结果。\tEl ASIC indica que se reiniciará en {0} s. Comprueba el resultado tras el reinicio.\tO ASIC informou que reiniciará em {0} s. Confira o resultado após reiniciar.\tL’ASIC indique qu’il redémarrera dans {0} s. Vérifiez le résultat après le redémarrage.\n" +
        "Ответ API превышает допустимый размер.\tThe API response is larger than allowed.\tAPI 响应大小超出限制。\tLa respuesta de la API supera el tamaño permitido.\tA resposta da API excede o tamanho permitido.\tLa réponse de l’API dépasse la taille autorisée.\n" +
        "\n" +
        "# Firmware module and archive validation\n" +
        "Выберите исходный HashCore Toolkit 1.7.5 Windows Portable ZIP. Файл не совпадает с официальным архивом.\tSelect the original HashCore Toolkit 1.7.5 Windows Portable ZIP. This file does not match the official archive.\t请选择原版 HashCore Toolkit 1.7.5 Windows Portable ZIP。此文件与官方压缩包不一致。\tSelecciona el ZIP original de HashCore Toolkit 1.7.5 Windows Portable. El archivo no coincide con el oficial.\tSelecione o ZIP original do HashCore Toolkit 1.7.5 Windows Portable. O arquivo não corresponde ao oficial.\tSélectionnez le ZIP d’origine de HashCore Toolkit 1.7.5 Windows Portable. Le fichier ne correspond pas à l’archive officielle.\n" +
        "Модуль прошивки недоступен или повреждён. Выберите исходный ZIP заново; команда не отправлена.\tThe firmware module is unavailable or damaged. Select the original ZIP again; no command was sent.\t固件模块不可用或已损坏。请重新选择原始 ZIP；未发送命令。\tEl módulo de firmware no está disponible o está dañado. Vuelve a seleccionar el ZIP original; no se envió el comando.\tO módulo de firmware não está disponível ou está danificado. Selecione novamente o ZIP original; o comando não foi enviado.\tLe module de micrologiciel est indisponible ou endommagé. Sélectionnez à nouveau le ZIP d’origine ; aucune commande n’a été envoyée.\n" +
        "Результат операции не подтверждён. Проверьте прошивку после запуска ASIC. Автоповтора не было.\tThe operation result was not confirmed. Check the firmware after the ASIC restarts. No retry was attempted.\t操作结果未确认。请在矿机启动后检查固件。未自动重试。\tNo se confirmó el resultado de la operación. Comprueba el firmware tras el reinicio del ASIC. No hubo reintentos automáticos.\tO resultado da operação não foi confirmado. Verifique o firmware após a inicialização do ASIC. Não houve nova tentativa automática.\tLe résultat de l’opération n’a pas été confirmé. Vérifiez le micrologiciel après le redémarrage de l’ASIC. Aucune nouvelle tentative automatique n’a été effectuée.\n" +
        "Источник модуля прошивки вернул HTTP {0}.\tThe firmware module source returned HTTP {0}.\t固件模块源返回 HTTP {0}。\tEl origen del módulo de firmware devolvió HTTP {0}.\tA origem do módulo de firmware retornou HTTP {0}.\tLa source du module de micrologiciel a renvoyé HTTP {0}.\n" +
        "Не удалось связаться с источником модуля прошивки.\tCould not reach the source of the firmware module.\t无法连接至固件模块源。\tNo se pudo contactar con el origen del módulo de firmware.\tNão foi possível acessar a origem do módulo de firmware.\tImpossible de joindre la source du module de micrologiciel.\n" +
        "Истекло время загрузки модуля прошивки.\tThe firmware module download timed out.\t固件模块下载超时。\tSe agotó el tiempo de descarga del módulo de firmware.\tO download do módulo de firmware expirou.\tLe téléchargement du module de micrologiciel a expiré.\n" +
        "Недопустимый IP ASIC.\tInvalid ASIC IP address.\t矿机 IP 地址无效。\tDirección IP del ASIC no válida.\tEndereço IP do ASIC inválido.\tAdresse IP de l’ASIC non valide.\n" +
        "Архив не соответствует операции.\tThe archive does not match the operation.\t压缩包与操作不匹配。\tEl archivo no corresponde a la operación.\tO arquivo não corresponde à operação.\tL’archive ne correspond pas à l’opération.\n" +
        "Утилита не нашла совместимый ASIC по выбранному IP. Команда прошивки не выполнена.\tThe utility found no compatible ASIC at the selected IP. The firmware operation was not performed.\t工具未在所选 IP 找到兼容矿机。未执行固件操作。\tLa utilidad no encontró un ASIC compatible en la IP seleccionada. No se realizó la operación de firmware.\tO utilitário não encontrou um ASIC compatível no IP selecionado. A operação de firmware não foi executada.\tL’utilitaire n’a trouvé aucun ASIC compatible à l’adresse IP sélectionnée. L’opération sur le micrologiciel n’a pas été effectuée.\n" +
        "Утилита завершилась с кодом {0}.\tThe utility exited with code {0}.\t工具已退出，代码为 {0}。\tLa utilidad terminó con el código {0}.\tO utilitário encerrou com o código {0}.\tL’utilitaire s’est terminé avec le code {0}.\n" +
        "Совместимый ASIC не найден\tNo compatible ASIC found\t未找到兼容矿机\tNo se encontró un ASIC compatible\tNenhum ASIC compatível encontrado\tAucun ASIC compatible détecté\n" +
        "HashCore отклонил модель ASIC\tHashCore rejected the ASIC model\tHashCore 拒绝了该矿机型号\tHashCore rechazó el modelo del ASIC\tO HashCore rejeitou o modelo do ASIC\tHashCore a rejeté le modèle de l’ASIC\n" +
        "HashCore нашёл ASIC, но отклонил его по фильтру модели. Запись не началась.\tHashCore found the ASIC, but its model filter rejected it. No firmware was written.\tHashCore 找到了矿机，但型号筛选未通过。未写入固件。\tHashCore encontró el ASIC, pero lo rechazó por el filtro de modelo. No se escribió el firmware.\tO HashCore encontrou o ASIC, mas o filtro de modelo o rejeitou. Nenhum firmware foi gravado.\tHashCore a trouvé l’ASIC, mais son filtre de modèle l’a rejeté. Aucun micrologiciel n’a été écrit.\n" +
        "ASIC найден; ожидаем следующий этап\tASIC found; waiting for the next step\t已找到矿机，正在等待下一步\tASIC encontrado; esperando la siguiente fase\tASIC encontrado; aguardando a próxima etapa\tASIC détecté ; attente de l’étape suivante\n" +
        "Поиск ASIC завершён; ожидаем ответ утилиты\tASIC scan complete; waiting for the utility\t矿机扫描完成，正在等待工具响应\tEscaneo de ASIC completado; esperando la respuesta de la utilidad\tVarredura de ASICs concluída; aguardando a resposta do utilitário\tScan des ASIC terminé ; attente de la réponse de l’utilitaire\n" +
        "Этап завершён; ожидаем ответ утилиты\tStep complete; waiting for the utility\t当前步骤已完成，正在等待工具响应\tFase completada; esperando la respuesta de la utilidad\tEtapa concluída; aguardando a resposta do utilitário\tÉtape terminée ; attente de la réponse de l’utilitaire\n" +
        "Поиск ASIC\tSearching for ASICs\t正在查找矿机\tBuscando ASIC\tBuscando ASICs\tRecherche des ASIC\n" +
        "Текущий этап установки\tCurrent installation step\t当前安装步骤\tFase de instalación actual\tEtapa atual da instalação\tÉtape d’installation en cours\n" +
        "Текущий этап обновления\tCurrent update step\t当前更新步骤\tFase de actualización actual\tEtapa atual da atualização\tÉtape de mise à jour en cours\n" +
        "Текущий этап удаления\tCurrent removal step\t当前移除步骤\tFase de eliminación actual\tEtapa atual da remoção\tÉtape de suppression en cours\n" +
        "Допустим только один частный IPv4-адрес ASIC.\tOnly one private ASIC IPv4 address is allowed.\t仅允许一个私有矿机 IPv4 地址。\tSolo se admite una dirección IPv4 privada del ASIC.\tSó é permitido um endereço IPv4 privado do ASIC.\tUne seule adresse IPv4 privée de l’ASIC est autorisée.\n" +
        "Неизвестная операция прошивки.\tUnknown firmware operation.\t未知固件操作。\tOperación de firmware desconocida.\tOperação de firmware desconhecida.\tOpération de micrologiciel inconnue.\n" +
        "Утилита прошивки доступна только в Windows.\tThe firmware utility is only available on Windows.\t固件工具仅支持 Windows。\tLa utilidad de firmware solo está disponible en Windows.\tO utilitário de firmware só está disponível no Windows.\tL’utilitaire de micrologiciel est disponible uniquement sous Windows.\n" +
        "Введите данные для входа на выбранный ASIC.\tEnter the credentials for the selected ASIC.\t请输入所选矿机的登录凭据。\tIntroduce las credenciales del ASIC seleccionado.\tInforme as credenciais do ASIC selecionado.\tSaisissez les identifiants de l’ASIC sélectionné.\n" +
        "Подготовленный архив не соответствует выбранной операции.\tThe prepared archive does not match the selected operation.\t准备好的压缩包与所选操作不匹配。\tEl archivo preparado no corresponde a la operación seleccionada.\tO arquivo preparado não corresponde à operação selecionada.\tL’archive préparée ne correspond pas à l’opération sélectionnée.\n" +
        "Другая операция прошивки ещё выполняется.\tAnother firmware operation is still running.\t另一项固件操作仍在运行。\tTodavía se está ejecutando otra operación de firmware.\tOutra operação de firmware ainda está em andamento.\tUne autre opération sur le micrologiciel est toujours en cours.\n" +
        "В папке прошивки должен находиться только выбранный архив. Команда не отправлена.\tThe firmware folder must contain only the selected archive. No command was sent.\t固件文件夹只能包含所选压缩包。未发送命令。\tLa carpeta de firmware solo debe contener el archivo seleccionado. No se envió el comando.\tA pasta de firmware deve conter apenas o arquivo selecionado. O comando não foi enviado.\tLe dossier du micrologiciel doit contenir uniquement l’archive sélectionnée. Aucune commande n’a été envoyée.\n" +
        "Подготовленный архив изменился. Команда не отправлена.\tThe prepared archive changed. No command was sent.\t准备好的压缩包已更改。未发送命令。\tEl archivo preparado ha cambiado. No se envió el comando.\tO arquivo preparado foi alterado. O comando não foi enviado.\tL’archive préparée a changé. Aucune commande n’a été envoyée.\n" +
        "Не удалось запустить утилиту прошивки.\tCould not start the firmware utility.\t无法启动固件工具。\tNo se pudo iniciar la utilidad de firmware.\tNão foi possível iniciar o utilitário de firmware.\tImpossible de démarrer l’utilitaire de micrologiciel.\n" +
        "Не удалось подготовить или запустить утилиту. Команда прошивки не отправлена.\tCould not prepare or start the utility. No firmware command was sent.\t无法准备或启动工具。未发送固件命令。\tNo se pudo preparar o iniciar la utilidad. No se envió el comando de firmware.\tNão foi possível preparar ou iniciar o utilitário. O comando de firmware não foi enviado.\tImpossible de préparer ou de démarrer l’utilitaire. Aucune commande de micrologiciel n’a été envoyée.\n" +
        "Не удалось полностью очистить временные файлы.\tCould not remove all temporary files.\t无法清理所有临时文件。\tNo se pudieron eliminar todos los archivos temporales.\tNão foi possível remover todos os arquivos temporários.\tImpossible de supprimer tous les fichiers temporaires.\n" +
        "Утилита запущена; ожидаем данные о ходе операции\tThe utility has started; waiting for progress details\t工具已启动，正在等待进度信息\tSe inició la utilidad; esperando información de progreso\tO utilitário foi iniciado; aguardando informações de progresso\tL’utilitaire a démarré ; attente des informations de progression\n" +
        "Формат архива распознан, но по содержимому нельзя определить его имя для установки или обновления.\tThe archive format was recognized, but its installation or update name could not be determined from its contents.\t已识别压缩包格式，但无法从内容确定用于安装或更新的名称。\tSe reconoció el formato del archivo, pero su contenido no permite determinar el nombre de instalación o actualización.\tO formato do arquivo foi reconhecido, mas o conteúdo não permite determinar o nome para instalação ou atualização.\tLe format de l’archive a été reconnu, mais son contenu ne permet pas de déterminer le nom d’installation ou de mise à jour.\n" +
        "Размер файла прошивки должен быть от 1 байта до 256 МБ.\tThe firmware file must be between 1 byte and 256 MB.\t固件文件大小须在 1 字节至 256 MB 之间。\tEl archivo de firmware debe tener entre 1 byte y 256 MB.\tO arquivo de firmware deve ter entre 1 byte e 256 MB.\tLe fichier de micrologiciel doit avoir une taille de 1 octet à 256 Mo.\n" +
        "Размер архива изменился при копировании.\tThe archive size changed while copying.\t复制过程中压缩包大小发生了变化。\tEl tamaño del archivo cambió durante la copia.\tO tamanho do arquivo mudou durante a cópia.\tLa taille de l’archive a changé pendant la copie.\n" +
        "Данные внутри архива указывают, что он не предназначен для S19k Pro AML / NAND.\tThe archive contents indicate that it is not intended for S19k Pro AML / NAND.\t压缩包内容表明它不适用于 S19k Pro AML / NAND。\tEl contenido del archivo indica que no es para S19k Pro AML / NAND.\tO conteúdo do arquivo indica que ele não se destina ao S19k Pro AML / NAND.\tLe contenu de l’archive indique qu’elle n’est pas destinée au S19k Pro AML / NAND.\n" +
        "Введённое имя должно соответствовать архиву первой установки S19k Pro AML / NAND.\tThe name entered must match an S19k Pro AML / NAND first-install archive.\t输入名称必须符合 S19k Pro AML / NAND 首次安装包命名。\tEl nombre introducido debe corresponder a un archivo de primera instalación S19k Pro AML / NAND.\tO nome informado deve corresponder a um arquivo de primeira instalação S19k Pro AML / NAND.\tLe nom saisi doit correspondre à une archive de première installation S19k Pro AML / NAND.\n" +
        "Введённое имя должно соответствовать архиву обновления S19k Pro.\tThe name entered must match an S19k Pro update archive.\t输入名称必须符合 S19k Pro 更新包命名。\tEl nombre introducido debe corresponder a un archivo de actualización S19k Pro.\tO nome informado deve corresponder a um arquivo de atualização S19k Pro.\tLe nom saisi doit correspondre à une archive de mise à jour S19k Pro.\n" +
        "Распакованный архив прошивки превышает 256 МБ.\tThe unpacked firmware archive is larger than 256 MB.\t解压后的固件文件大于 256 MB。\tEl archivo de firmware descomprimido supera los 256 MB.\tO arquivo de firmware descompactado excede 256 MB.\tL’archive de micrologiciel décompressée dépasse 256 Mo.\n" +
        "Архив не соответствует формату первой установки S19k Pro AML / NAND.\tThe archive does not match the S19k Pro AML / NAND first-install format.\t压缩包不符合 S19k Pro AML / NAND 首次安装格式。\tEl archivo no coincide con el formato de primera instalación S19k Pro AML / NAND.\tO arquivo não corresponde ao formato de primeira instalação S19k Pro AML / NAND.\tL’archive ne correspond pas au format de première installation S19k Pro AML / NAND.\n" +
        "В архиве нет всех компонентов первой установки.\tThe archive does not contain all first-install components.\t压缩包未包含首次安装所需的全部组件。\tEl archivo no contiene todos los componentes de primera instalación.\tO arquivo não contém todos os componentes da primeira instalação.\tL’archive ne contient pas tous les composants de première installation.\n" +
        "\n" +
        "# Hydro package inspection\n" +
        "Повреждён или не распознан FIT-образ Xilinx.\tThe Xilinx FIT image is damaged or unrecognized.\tXilinx FIT 镜像损坏或无法识别。\tLa imagen FIT de Xilinx está dañada o no se reconoce.\tA imagem FIT da Xilinx está danificada ou não é reconhecida.\tL’image FIT Xilinx est endommagée ou non reconnue.\n" +
        "Архив не соответствует формату установки S19 Pro+ Hydro / Xilinx / NAND.\tThe archive does not match the S19 Pro+ Hydro / Xilinx / NAND install format.\t此压缩包不符合 S19 Pro+ Hydro / Xilinx / NAND 安装格式。\tEl archivo no coincide con el formato de instalación de S19 Pro+ Hydro / Xilinx / NAND.\tO arquivo não corresponde ao formato de instalação do S19 Pro+ Hydro / Xilinx / NAND.\tL’archive ne correspond pas au format d’installation S19 Pro+ Hydro / Xilinx / NAND.\n" +
        "В архиве Hydro отсутствуют или повреждены данные выпуска drasato.\tThe Hydro archive is missing valid drasato release metadata.\t此 Hydro 压缩包缺少有效的 drasato 版本数据。\tEl archivo Hydro no contiene datos válidos de la versión drasato.\tO arquivo Hydro não contém dados válidos da versão drasato.\tL’archive Hydro ne contient pas de données de version drasato valides.\n" +
        "Эта версия прошивки Hydro не поддерживается данной версией Toolkit.\tThis version of Toolkit does not support the selected Hydro firmware release.\t此版本的 Toolkit 不支持所选 Hydro 固件版本。\tEsta versión de Toolkit no admite la versión de firmware Hydro seleccionada.\tEsta versão do Toolkit não é compatível com a versão de firmware Hydro selecionada.\tCette version de Toolkit ne prend pas en charge la version Hydro sélectionnée.\n" +
        "Выберите архив Xilinx / NAND для S19 Pro+ Hydro.\tSelect an S19 Pro+ Hydro Xilinx / NAND archive.\t请选择 S19 Pro+ Hydro Xilinx / NAND 压缩包。\tSelecciona un archivo S19 Pro+ Hydro Xilinx / NAND.\tSelecione um arquivo S19 Pro+ Hydro Xilinx / NAND.\tSélectionnez une archive S19 Pro+ Hydro Xilinx / NAND.\n" +
        "Архив и выбранная модель не совпадают. Запись не началась.\tThe archive does not match the selected model. No flash was attempted.\t压缩包与所选型号不符。未尝试写入。\tEl archivo no coincide con el modelo seleccionado. No se intentó escribir.\tO arquivo não corresponde ao modelo selecionado. Nenhuma gravação foi iniciada.\tL’archive ne correspond pas au modèle sélectionné. Aucune écriture n’a été tentée.\n" +
        "Для этого профиля Hydro команда не поддерживается; запрос не отправлен.\tThis Hydro profile does not support the command; no request was sent.\t此 Hydro 配置不支持该命令；未发送请求。\tEl perfil Hydro no admite este comando; no se envió ninguna solicitud.\tO perfil Hydro não aceita esse comando; nenhuma solicitação foi enviada.\tCe profil Hydro ne prend pas en charge cette commande ; aucune requête n’a été envoyée.\n" +
        "Контрольная сумма архива прошивки Hydro не совпала.\tThe Hydro firmware archive checksum does not match.\tHydro 固件压缩包的校验和不匹配。\tLa suma de verificación del archivo Hydro no coincide.\tA soma de verificação do arquivo Hydro não corresponde.\tLa somme de contrôle de l’archive Hydro ne correspond pas.\n" +
        "HashCore не нашёл архив под ожидаемым именем. Точное имя указано в журнале.\tHashCore could not find the archive under the expected name. See the log for the exact name.\tHashCore 未找到预期名称的压缩包。确切名称见日志。\tHashCore no encontró el archivo con el nombre esperado. Consulta el nombre exacto en el registro.\tO HashCore não encontrou o arquivo com o nome esperado. Consulte o nome exato no log.\tHashCore n’a pas trouvé l’archive sous le nom attendu. Le nom exact figure dans le journal.\n" +
        "Настройки Hydro\tHydro settings\tHydro 设置\tAjustes de Hydro\tConfigurações do Hydro\tParamètres Hydro\n" +
        "Если задан свой пароль, введите его один раз здесь, не в браузере.\tIf you changed the device password, enter it once here, not in the browser.\t如果更改了设备密码，请在这里输入一次，不要在浏览器中输入。\tSi cambiaste la contraseña del dispositivo, introdúcela aquí una vez, no en el navegador.\tSe você alterou a senha do aparelho, digite-a aqui uma vez, não no navegador.\tSi vous avez modifié le mot de passe de l’appareil, saisissez-le ici une fois, pas dans le navigateur.\n" +
        "Панель Hydro открыта для просмотра; подтвердить доступ к настройкам не удалось.\tThe Hydro dashboard opened in view mode; settings access could not be verified.\tHydro 面板已以查看模式打开，无法验证设置访问权限。\tEl panel Hydro se abrió en modo de lectura; no se pudo verificar el acceso a los ajustes.\tO painel Hydro foi aberto no modo de leitura; não foi possível verificar o acesso às configurações.\tLe tableau de bord Hydro est en lecture seule : l’accès aux paramètres n’a pas pu être vérifié.\n" +
        "Подтверждаю: плата Xilinx (Zynq), загрузка NAND\tI confirm: Xilinx (Zynq) board, NAND boot\t我确认：Xilinx (Zynq) 控制板，NAND 启动\tConfirmo: placa Xilinx (Zynq), arranque NAND\tConfirmo: placa Xilinx (Zynq), inicialização por NAND\tJe confirme : carte Xilinx (Zynq), démarrage sur NAND\n" +
        "Не удалось подтвердить заводской Hydro или вход Bitmain. Запись не началась.\tCould not verify the stock Hydro or Bitmain sign-in. No flash was attempted.\t无法确认原厂 Hydro 或 Bitmain 登录。未尝试写入。\tNo se pudo verificar el Hydro de fábrica o el acceso a Bitmain. No se intentó escribir.\tNão foi possível verificar o Hydro de fábrica ou o acesso à Bitmain. Nenhuma gravação foi iniciada.\tImpossible de vérifier le Hydro d’origine ou la connexion à Bitmain. Aucune écriture n’a été tentée.\n" +
        "Bitmain сообщает другую плату или противоречивые данные. Запись не началась.\tBitmain reports another board or conflicting board information. No flash was attempted.\tBitmain 报告了其他控制板或互相矛盾的数据。未尝试写入。\tBitmain indica otra placa o datos contradictorios. No se intentó escribir.\tA Bitmain informa outra placa ou dados conflitantes. Nenhuma gravação foi iniciada.\tBitmain indique une autre carte ou des informations contradictoires. Aucune écriture n’a été tentée.\n" +
        "Bitmain не сообщил тип платы Hydro. Запись не началась.\tBitmain did not report the Hydro control-board type. No flash was attempted.\tBitmain 未报告 Hydro 控制板类型。未尝试写入。\tBitmain no indicó el tipo de placa Hydro. No se intentó escribir.\tA Bitmain não informou o tipo de placa Hydro. Nenhuma gravação foi iniciada.\tBitmain n’a pas indiqué le type de carte Hydro. Aucune écriture n’a été tentée.\n" +
        "\n" +
        "# Firmware version readback\n" +
        "По этому IP отвечает заводская Bitmain S19 Pro+ Hydro (проверка после перезапуска).\tStock Bitmain S19 Pro+ Hydro firmware is responding at this IP (checked after restart).\t此 IP 在重启后响应 Bitmain S19 Pro+ Hydro 出厂固件。\tEl firmware de fábrica Bitmain S19 Pro+ Hydro responde en esta IP (comprobado tras reiniciar).\tO firmware Bitmain S19 Pro+ Hydro de fábrica responde neste IP (verificado após reiniciar).\tLe micrologiciel d’origine Bitmain S19 Pro+ Hydro répond à cette adresse IP (vérifié après redémarrage).\n" +
        "По этому IP отвечает заводская Bitmain S19k Pro (проверка после перезапуска).\tStock Bitmain S19k Pro firmware is responding at this IP (checked after restart).\t此 IP 返回 Bitmain S19k Pro 出厂固件响应（重启后检查）。\tEl firmware de fábrica Bitmain S19k Pro responde en esta IP (comprobado tras reiniciar).\tO firmware de fábrica Bitmain S19k Pro responde neste IP (verificado após reiniciar).\tLe micrologiciel d’origine Bitmain S19k Pro répond à cette adresse IP (vérifié après redémarrage).\n" +
        "ASIC сообщает прежнюю версию {0}; запись обновления не подтверждена.\tThe ASIC reports its previous version {0}; the update write was not confirmed.\t矿机仍报告旧版本 {0}；未确认更新已写入。\tEl ASIC indica la versión anterior {0}; no se confirmó la escritura de la actualización.\tO ASIC informa a versão anterior {0}; a gravação da atualização não foi confirmada.\tL’ASIC indique sa version précédente {0} ; l’écriture de la mise à jour n’a pas été confirmée.\n" +
        "ASIC сообщает {0}; метка выбранного выпуска {1} не подтверждена.\tThe ASIC reports {0}; the selected release label {1} was not confirmed.\t矿机报告 {0}；未确认所选发行版本标识 {1}。\tEl ASIC indica {0}; no se confirmó la etiqueta de la versión seleccionada {1}.\tO ASIC informa {0}; a identificação da versão selecionada {1} não foi confirmada.\tL’ASIC indique {0} ; l’identifiant de version sélectionné {1} n’a pas été confirmé.\n" +
        "ASIC сообщает {0}, но метка до операции неизвестна; запись обновления не подтверждена.\tThe ASIC reports {0}, but the previous label is unknown; the update write was not confirmed.\t矿机报告 {0}，但操作前的标识未知；未确认更新已写入。\tEl ASIC indica {0}, pero se desconoce la etiqueta anterior; no se confirmó la escritura de la actualización.\tO ASIC informa {0}, mas a identificação anterior é desconhecida; a gravação da atualização não foi confirmada.\tL’ASIC indique {0}, mais l’identifiant précédent est inconnu ; l’écriture de la mise à jour n’a pas été confirmée.\n" +
        "ASIC сообщает ожидаемую метку {0}.\tThe ASIC reports the expected release label {0}.\t矿机报告了预期的版本标识 {0}。\tEl ASIC indica la etiqueta de versión esperada {0}.\tO ASIC informa a identificação de versão esperada {0}.\tL’ASIC indique l’identifiant de version attendu {0}.\n" +
        "ASIC сообщает {0}; одна версия базы {1} не подтверждает выбранный пакет.\tThe ASIC reports {0}; base version {1} alone does not confirm the selected package.\t矿机报告 {0}；仅凭基础版本 {1} 无法确认所选安装包。\tEl ASIC indica {0}; la versión base {1} por sí sola no confirma el paquete seleccionado.\tO ASIC informa {0}; só a versão base {1} não confirma o pacote selecionado.\tL’ASIC indique {0} ; la seule version de base {1} ne confirme pas le paquet sélectionné.\n" +
        "ASIC сообщает {0} без метки drasato; запись обновления не подтверждена.\tThe ASIC reports {0} without a drasato label; the update write was not confirmed.\t矿机报告 {0}，没有 drasato 标识；未确认更新已写入。\tEl ASIC indica {0} sin la etiqueta drasato; no se confirmó la escritura de la actualización.\tO ASIC informa {0} sem a identificação drasato; a gravação da atualização não foi confirmada.\tL’ASIC indique {0} sans identifiant drasato ; l’écriture de la mise à jour n’a pas été confirmée.\n" +
        "ASIC отвечает с ожидаемой версией прошивки {0}.\tThe ASIC reports the expected firmware version {0}.\t矿机报告预期固件版本 {0}。\tEl ASIC informa de la versión de firmware esperada {0}.\tO ASIC informa a versão de firmware esperada {0}.\tL’ASIC indique la version de micrologiciel attendue {0}.\n" +
        "ASIC отвечает с версией прошивки {0}. API не сообщает полный идентификатор сборки.\tThe ASIC reports firmware version {0}. The API does not report the full build identifier.\t矿机报告固件版本 {0}。API 未提供完整的构建标识。\tEl ASIC indica la versión de firmware {0}. La API no informa del identificador completo de compilación.\tO ASIC informa a versão de firmware {0}. A API não informa o identificador completo da compilação.\tL’ASIC indique la version de micrologiciel {0}. L’API ne donne pas l’identifiant de compilation complet.\n" +
        "ASIC отвечает с версией прошивки {0}. Ожидаемая версия {1} по API не подтверждена.\tThe ASIC reports firmware version {0}. The API did not confirm expected version {1}.\t矿机报告固件版本 {0}。API 未确认预期版本 {1}。\tEl ASIC indica la versión de firmware {0}. La API no confirmó la versión esperada {1}.\tO ASIC informa a versão de firmware {0}. A API não confirmou a versão esperada {1}.\tL’ASIC indique la version de micrologiciel {0}. L’API n’a pas confirmé la version attendue {1}.";
}
