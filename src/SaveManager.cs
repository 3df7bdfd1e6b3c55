/*
 * Keeps one shared SaveData in memory, loads it lazily from a JSON file under the persistent data
 * folder, and writes it back after changes. Every write goes first to a temporary file and keeps
 * the previous copy as a .bak. Reads of the main and slot files first restore a leftover .tmp, and
 * if parsing fails they fall back to the .bak before starting fresh. Alongside the main file there
 * are four slot files: slot 0 for autosave and 1 to 3 for manual saves. They copy the live data at
 * save time and replace it on load. Older saves are upgraded step by step in Migrate, while the
 * cached data, the legacy-copy flag and the play-time mark are shared by all methods and cleared
 * by ResetCache when play starts.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// セーブと読み込みを担当するクラス。ゲームのどこからでも SaveManager.Save() や
/// SaveManager.Data で使えるよう、すべて static（共有物）で用意している。
/// </summary>
public static class SaveManager
{
    /// <summary>セーブを書くファイルの名前</summary>
    private const string FileName = "defense_save.json";

    /// <summary>保存の途中で止まったときに残る、書きかけのファイルにつける名前の後ろ</summary>
    private const string TempSuffix = ".tmp";

    /// <summary>保存するときに、1つ前のセーブとしてつける名前の後ろ</summary>
    private const string BackupSuffix = ".bak";
    /// <summary>
    /// Used only by Migrate: a save older than version 3 that already unlocked this boss gets this
    /// stage marked cleared.
    /// </summary>
    private const string LegacyStage1Id = "stage1";
    private const string LegacyStage1BossId = "Boss_Sample";

    // ------------------------------------------------------------
    // 保存場所（前の保存先にあるセーブを、できる限り引き継ぐ）
    // ------------------------------------------------------------

    /// <summary>セーブを置くフォルダの名前</summary>
    private const string TrialFolderName   = "Trial";

    /// <summary>セーブファイルを探すときの名前の形</summary>
    private const string SaveFilePattern   = "defense_*.json";
    /// <summary>
    /// Folder name, one level above the product folder, under which ImportOldCompanySaveOnce looks
    /// for earlier saves.
    /// </summary>
    private const string OldCompanyName    = "SKY";
    /// <summary>
    /// Written into the current data folder after an import check, so later launches skip the
    /// import.
    /// </summary>
    private const string OldCompanyImportedMarker = "imported_from_SKY.txt";

    // ------------------------------------------------------------
    // キャッシュ
    // ------------------------------------------------------------

    private static SaveData cachedData;

    /// <summary>前の保存先からの引き継ぎは、1回の起動で一度だけ試す</summary>
    private static bool oldCompanyImportChecked;

    // ------------------------------------------------------------
    // セーブの枠
    // ------------------------------------------------------------

    /// <summary>
    /// オートの枠の番号。手動の枠とは別に持つ。
    /// </summary>
    public const int AutoSlot = 0;

    /// <summary>手動の保存枠の数。</summary>
    public const int ManualSlotCount = 3;

    /// <summary>手動の枠の名前の前の部分（defense_slot_1 の 1 の前までの文字）</summary>
    private const string SlotFilePrefix = "defense_slot_";

    /// <summary>
    /// 枠ができる前のセーブを、オートの枠に写すかどうかを確かめたか。
    /// </summary>
    private static bool legacyChecked;

    /// <summary>遊んだ時間を最後に数えた時刻(起動してからの実時間)</summary>
    private static float playTimeCountedAt;

    /// <summary>
    /// 今使っているセーブを書く場所。
    /// Unity で用意されている保存場所（AppData や ~/Library）の中に、
    /// Trial というフォルダを作って、その中に保存する。
    /// 前の保存先に残っているセーブは、初めに一度だけ写す。
    /// </summary>
    public static string SaveFolder
    {
        // Resolving the folder first runs the one-time import from the earlier data folder, so any
        // caller that builds a save path (FilePath, GetSlotPath) triggers it before touching
        // files.
        get
        {
            ImportOldCompanySaveOnce();
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // access only costs a check.
            string folder = Path.Combine(Application.persistentDataPath, TrialFolderName);
            Directory.CreateDirectory(folder); // なければ作っておく
            return folder;
        }
    }

    /// <summary>セーブファイルのフルパス（場所＋ファイル名）</summary>
    public static string FilePath => Path.Combine(SaveFolder, FileName);

    /// <summary>今プレイ中のデータ（必要になった時に1回だけ読み込む）</summary>
    public static SaveData Data
    {
        get
        {
            // The first access loads from disk, with .tmp recovery and .bak fallback inside Load.
            // Later accesses reuse the same object, so changes made through Data stay in memory
            // until Save writes them.
            if (cachedData == null)
                cachedData = Load();
            // Runs after the data exists, because the copy decision needs HasProgress. It runs
            // again only when legacyChecked is reset.
            if (!legacyChecked)
                CopyLegacySaveToAutoSlot(cachedData); // 読んだあとで、枠ができる前の記録をオートの枠に写す
            return cachedData;
        }
    }

    /// <summary>
    /// ゲームを起動したときにキャッシュを空にする。
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetCache()
    {
        // Runs at SubsystemRegistration, before scenes load, so values left in statics from an
        // earlier play session in the editor do not carry into the next one.
        cachedData = null;
        legacyChecked = false;
        // With the mark at 0, the first SaveToSlot counts play time from application start as
        // given by Time.realtimeSinceStartup.
        playTimeCountedAt = 0f;
    }

    // ------------------------------------------------------------
    // 書く・削除する
    // ------------------------------------------------------------

    /// <summary>いま持っているデータをファイルに書く</summary>
    public static void Save()
    {
        try
        {
            // Reading Data here loads the file first if nothing is cached, so a null object is
            // never serialized. Exceptions are logged, not thrown, so callers carry on even when
            // the disk write fails.
            WriteFileSafely(FilePath, JsonUtility.ToJson(Data, true));
            Debug.Log($"[セーブ] 保存しました({FilePath})");
        }
        catch (Exception e)
        {
            Debug.LogError($"[セーブ] 保存に失敗しました: {e.Message}");
        }
    }

    /// <summary>ファイルを書くとき：いきなり書かずに、一時ファイル（.tmp）へ書いてから本来の名前に差し替える。
    /// 差し替える直前に残すのは、1つ前のセーブ（.bak）</summary>
    private static void WriteFileSafely(string path, string json)
    {
        // For example, defense_save.json is first written as defense_save.json.tmp; the real file
        // is touched only after the full text is on disk.
        string temporaryPath = path + TempSuffix;
        File.WriteAllText(temporaryPath, json);

        // With no existing file there is nothing to back up, so a plain rename finishes the write.
        if (!File.Exists(path))
        {
            File.Move(temporaryPath, path); // 初めてのセーブは差し替え相手がない
            return;
        }

        try
        {
            // Moves the .tmp into place and the old file to .bak in one call, overwriting any
            // older .bak.
            File.Replace(temporaryPath, path, path + BackupSuffix);
        }
        catch (Exception replaceError)
        when (replaceError is PlatformNotSupportedException || replaceError is IOException)
        {
            // File.Replace が使えないときは、1つ前を .bak に写してから、.tmp を本来の名前に直す。
            Debug.LogWarning($"[セーブ] ファイルを入れ替えられなかったので、別のやり方で書きます: {replaceError.Message}");

            // The fallback order is: copy the old file to .bak, delete it, then rename the .tmp. A
            // stop between the delete and the rename leaves only the .tmp and .bak, which
            // RecoverInterruptedWrite and LoadBackup handle on the next read.
            if (File.Exists(path))
            {
                File.Copy(path, path + BackupSuffix, true);
                File.Delete(path);
            }

            File.Move(temporaryPath, path); // ここで止まっても、.tmp は次に読むときに元に戻す
        }
    }

    /// <summary>
    /// 保存の途中でアプリが落ちると .tmp が残る。
    /// 元のファイルがなく、.tmp の中身が読める場合に限り、.tmp を元の場所へ移す。
    /// </summary>
    private static void RecoverInterruptedWrite(string path)
    {
        string temporaryPath = path + TempSuffix;
        // Acts only when the real file is missing and a .tmp is present. If the real file exists,
        // a stray .tmp is left alone until the next write overwrites it.
        if (File.Exists(path) || !File.Exists(temporaryPath))
            return;

        // A .tmp that does not parse stays on disk but is ignored, so the caller sees no file and
        // falls back to the .bak or to fresh data.
        if (TryReadFile(temporaryPath) == null)
        {
            Debug.LogWarning($"[セーブ] 書きかけのファイルが残っていましたが、中身が読めないので使いません({temporaryPath})。");
            return;
        }

        try
        {
            // After this the caller reads the restored file as if the write had completed.
            File.Move(temporaryPath, path);
            Debug.Log($"[セーブ] 保存の途中で止まっていたファイルを、元に戻しました({path})。");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[セーブ] 書きかけのファイルを元に戻せませんでした: {e.Message}");
        }
    }

    /// <summary>
    /// 1つ前のセーブ（.bak）を読む。読めなければ null を返す。
    /// </summary>
    private static SaveData LoadBackup(string path)
    {
        // Reads the path with .bak appended, for example defense_slot_2.json.bak, parsed the same
        // way as the main file.
        SaveData fallback = TryReadFile(path + BackupSuffix);
        if (fallback == null)
        {
            return null;
        }
        try
        {
            // Backup data goes through the same version upgrade as a normal read, so callers get
            // data at the current version or a logged newer one.
            Migrate(fallback);
            return fallback;
        }
        catch (Exception migrateError)
        {
            Debug.LogWarning($"[セーブ] 1つ前の保存も読めませんでした: {migrateError.Message}");
            return null;
        }
    }

    /// <summary>中身を確かめるために読む（壊れていたら落とさずに null を返す）</summary>
    private static SaveData TryReadFile(string path)
    {
        try
        {
            // Returns null both for a missing file and for any read or parse exception; callers
            // treat null as unusable.
            return File.Exists(path) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>ファイルと、あれば書きかけの .tmp と1つ前のセーブをまとめて消す（本体があったら true）</summary>
    private static bool DeleteWithLeftovers(string path)
    {
        // The return value reflects only the main file. A slot that had just a .tmp or .bak left
        // is cleaned up but not counted as deleted.
        bool existed = File.Exists(path);
        // An exception on one file stops the loop and propagates to the caller, which logs it.
        foreach (string candidate in new[] { path, path + TempSuffix, path + BackupSuffix })
        {
            if (File.Exists(candidate))
                File.Delete(candidate);
        }
        return existed;
    }

    // ------------------------------------------------------------
    // 保存枠（オートの枠と、手動の枠 1・2・3）
    // ------------------------------------------------------------

    /// <summary>
    /// 指定した番号が、枠の範囲内かどうか。
    /// </summary>
    public static bool IsValidSlot(int slot) => slot >= AutoSlot && slot <= ManualSlotCount;

    /// <summary>
    /// 枠のファイルがどこにあるか。オートの枠だけ名前が違う。
    /// </summary>
    public static string GetSlotPath(int slot)
    {
        // Slot 0 gives defense_slot_auto.json and slot 2 gives defense_slot_2.json. Both match
        // SaveFilePattern, so DeleteTrialSavesForDev removes slot files too.
        string fileName = slot == AutoSlot
            ? "defense_slot_auto.json"
            : $"{SlotFilePrefix}{slot}.json";
        // Goes through SaveFolder, so it also triggers the one-time import and creates the folder.
        return Path.Combine(SaveFolder, fileName);
    }

    /// <summary>
    /// いまのプレイを枠として書く。遊んだ時間と日時を記録してから、枠に書く。
    /// </summary>
    public static bool SaveToSlot(int slot)
    {
        // Valid numbers run from 0 to ManualSlotCount inclusive, that is 0 to 3.
        if (!IsValidSlot(slot))
        {
            Debug.LogWarning($"[セーブ] 枠の番号 {slot} はありません(0〜{ManualSlotCount})。");
            return false;
        }

        // Adds the real time since the last mark; for example, mark 100 and now 160 adds 60
        // seconds. The mark then moves, so the same span is never counted twice.
        Data.AddPlaySeconds(Time.realtimeSinceStartup - playTimeCountedAt);
        playTimeCountedAt = Time.realtimeSinceStartup;
        Data.MarkSavedNow(); // 遊んだ時間と日時を、枠に書いた時点の値にしてから書く
        // The main file is written with the same play time and timestamp before the slot copy, so
        // both match. Save handles its own errors, so a failed main write still lets the slot
        // write be attempted.
        Save();
        try
        {
            // Serializes Data again rather than copying the main file, so the slot write does not
            // depend on the main write having succeeded.
            WriteFileSafely(GetSlotPath(slot), JsonUtility.ToJson(Data, true));
            Debug.Log($"[セーブ] {GetSlotLabel(slot)}に保存しました(遊んだ時間 {FormatPlayTime(Data.PlaySeconds)}、ポイント {Data.MetaPoints})。");
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"[セーブ] {GetSlotLabel(slot)}への保存に失敗しました: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// オートの枠に保存する。
    /// エンドを流す前や、エンドで終わったプレイでは保存しない。
    /// </summary>
    public static bool AutoSave(string reason)
    {
        // A pending ending or a finished session blocks only this autosave; SaveToSlot itself has
        // no such check.
        if (!string.IsNullOrEmpty(Data.PendingEnding))
        {
            Debug.Log($"[セーブ] エンド「{Data.PendingEnding}」を流す前なので、オートセーブはしません(理由:{reason})。");
            return false;
        }

        if (Data.SessionEnded)
        {
            Debug.Log($"[セーブ] このプレイはエンドで終わったので、オートセーブはしません(理由:{reason})。");
            return false;
        }

        Debug.Log($"[セーブ] オートセーブします(理由:{reason})。");
        return SaveToSlot(AutoSlot);
    }

    /// <summary>
    /// 枠のセーブを読み込み、いまのプレイにする。
    /// オプション設定は今のまま残し、CG図鑑は今持っているものも足す。
    /// </summary>
    public static bool LoadFromSlot(int slot)
    {
        // ReadSlot returns null for an invalid number, an empty slot, a null parse result, or
        // broken JSON with no usable .bak. In every such case the live data stays unchanged.
        SaveData loaded = ReadSlot(slot, warnBroken: true);
        if (loaded == null)
        {
            Debug.LogWarning($"[セーブ] {GetSlotLabel(slot)}を読み込めませんでした(空か、壊れています)。");
            return false;
        }

        // Reads the current Data before cachedData is replaced, so options and gallery come from
        // the session being left.
        loaded.CopyOptionsFrom(Data);   // 効果音の音量などは変えない
        loaded.MergeGalleryFrom(Data);   // CG図鑑に持っている画像は、引き継いだ枠にも足しておく
        // A slot saved after an ending would otherwise reopen as a finished session and block
        // AutoSave.
        loaded.SessionEnded = false;
        cachedData = loaded;                 // これからはこのデータで遊ぶ
        playTimeCountedAt = Time.realtimeSinceStartup; // 遊んだ時間は、読み込んだ時から数える

        // Writes the loaded slot over the main file, so it remains the current save after a
        // restart.
        Save();
        Debug.Log($"[セーブ] {GetSlotLabel(slot)}を読み込みました(遊んだ時間 {FormatPlayTime(loaded.PlaySeconds)}、ポイント {loaded.MetaPoints})。");
        return true;
    }

    /// <summary>
    /// 枠の中身のまとめを返す（枠の一覧に出す）。
    /// </summary>
    public static SaveSlotInfo GetSlotInfo(int slot)
    {
        // Restores a leftover .tmp first, so a slot whose write was interrupted shows as filled
        // rather than empty.
        if (IsValidSlot(slot))
            RecoverInterruptedWrite(GetSlotPath(slot));

        // Out-of-range numbers are reported as empty instead of throwing.
        if (!IsValidSlot(slot) || !File.Exists(GetSlotPath(slot)))
            return SaveSlotInfo.Empty(slot);

        // ReadSlot falls back to the .bak, so a slot is reported broken only when neither the file
        // nor its backup is usable, or when parsing gives null.
        SaveData data = ReadSlot(slot, warnBroken: false);
        if (data == null)
            return SaveSlotInfo.Broken(slot);

        return SaveSlotInfo.From(slot, data);
    }

    /// <summary>
    /// 中身のある枠のうち、いちばん新しく書かれた枠の番号。どれも空なら -1。
    /// </summary>
    public static int GetNewestSlot()
    {
        // Stays -1 when every slot is empty or broken.
        int newest = -1;
        long newestTicks = long.MinValue;
        for (int slot = AutoSlot; slot <= ManualSlotCount; slot++)
        {
            SaveSlotInfo info = GetSlotInfo(slot);
            if (!info.Exists || info.IsBroken)
                continue;
            // Only a strictly newer time replaces the current pick. On equal timestamps the lower
            // slot number wins, with the autosave slot first.
            if (info.SavedAtUtcTicks <= newestTicks)
                continue;

            newest = slot;
            newestTicks = info.SavedAtUtcTicks;
        }
        return newest;
    }

    /// <summary>
    /// 画面に出す、枠の名前。
    /// </summary>
    public static string GetSlotLabel(int slot)
        => slot == AutoSlot ? "オートの枠" : $"手動{slot}の枠";

    /// <summary>遊んだ時間を「時:分」の文字にする</summary>
    public static string FormatPlayTime(double seconds)
    {
        // For example, 3725 seconds gives 62 whole minutes and then "1:02". Negative values clamp
        // to "0:00", and leftover seconds are dropped rather than rounded.
        long totalMinutes = (long)(Math.Max(0d, seconds) / 60d);
        return $"{totalMinutes / 60}:{totalMinutes % 60:00}";
    }

    /// <summary>開発用：すべての枠を、書きかけと1つ前のセーブごと消す。消した枠の数を返す</summary>
    public static int DeleteAllSlotsForDev()
    {
        int deletedCount = 0;
        for (int slot = AutoSlot; slot <= ManualSlotCount; slot++)
        {
            string path = GetSlotPath(slot);
            try
            {
                // Each slot is handled separately, so a failure on one is logged and the others
                // are still deleted.
                if (DeleteWithLeftovers(path))
                    deletedCount++;
            }
            catch (Exception e)
            {
                Debug.LogError($"[セーブ] {GetSlotLabel(slot)}を消せませんでした: {e.Message}");
            }
        }
        // Resetting the flag lets the next Data access copy the main save into the now-empty
        // autosave slot if it has progress.
        legacyChecked = false; // 次に Data を使ったときに、もう一度確かめる
        return deletedCount;
    }

    /// <summary>開発用：Trial フォルダのセーブをすべて消す。消したファイルの数を返す</summary>
    public static int DeleteTrialSavesForDev()
    {
        // Builds the path directly instead of through SaveFolder, so this neither creates the
        // folder nor triggers the import.
        string folder = Path.Combine(Application.persistentDataPath, TrialFolderName);
        if (!Directory.Exists(folder))
            return 0;

        int deletedCount = 0;
        // The pattern matches the main file as well as the slot files, so this clears the main
        // save too.
        foreach (string path in Directory.GetFiles(folder, SaveFilePattern))
        {
            try
            {
                if (DeleteWithLeftovers(path))
                    deletedCount++;
            }
            catch (Exception e)
            {
                Debug.LogError($"[セーブ] 体験版のセーブ {Path.GetFileName(path)} を消せませんでした: {e.Message}");
            }
        }
        return deletedCount;
    }

    /// <summary>
    /// 枠のセーブファイルを読む。壊れていたら1つ前の保存を使う。
    /// </summary>
    private static SaveData ReadSlot(int slot, bool warnBroken)
    {
        if (!IsValidSlot(slot))
            return null;

        string path = GetSlotPath(slot);
        // Same .tmp recovery as for the main file, so an interrupted slot write is completed
        // before reading.
        RecoverInterruptedWrite(path);
        if (!File.Exists(path))
            return null;

        try
        {
            SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
            // A null parse result is treated as empty without trying the .bak; only exceptions
            // reach the backup path.
            if (data == null)
                return null;
            Migrate(data);
            return data;
        }
        catch (Exception readError)
        {
            // warnBroken is false when building the slot list, so listing slots uses the backup
            // without logging errors.
            SaveData fallback = LoadBackup(path);
            if (warnBroken)
                Debug.LogError(fallback != null
                    ? $"[セーブ] {GetSlotLabel(slot)}が壊れていたので、1つ前の保存を使います: {readError.Message}"
                    : $"[セーブ] {GetSlotLabel(slot)}が壊れています: {readError.Message}");
            return fallback;
        }
    }

    /// <summary>
    /// 枠ができる前のセーブに進行があり、どの枠も空なら、それをオートの枠に写す。
    /// </summary>
    private static void CopyLegacySaveToAutoSlot(SaveData data)
    {
        // Set before any check, so the copy is attempted at most once per reset of the flag, even
        // when it fails or finds nothing to copy.
        legacyChecked = true;
        if (data == null || !data.HasProgress)
            return;

        // Any existing slot file means slots are already in use and nothing is copied; this
        // includes a file just restored from .tmp.
        for (int slot = AutoSlot; slot <= ManualSlotCount; slot++)
        {
            RecoverInterruptedWrite(GetSlotPath(slot));
            if (File.Exists(GetSlotPath(slot)))
                return;
        }

        try
        {
            // Stamps the time on the live data itself, so the main file also carries this
            // timestamp on its next Save.
            data.MarkSavedNow();
            WriteFileSafely(GetSlotPath(AutoSlot), JsonUtility.ToJson(data, true));
            Debug.Log("[セーブ] セーブの枠ができる前の記録を、オートの枠に写しました(今までのデータはそのままです)。");
        }
        catch (Exception e)
        {
            Debug.LogError($"[セーブ] 今までの記録を、オートの枠に写せませんでした: {e.Message}");
        }
    }

    // ------------------------------------------------------------
    // 入口（他のスクリプトから呼ぶ決まった窓口）
    // ------------------------------------------------------------

    /// <summary>ボスを解放済みにして、変わったときだけ保存する</summary>
    public static void MarkBossUnlocked(string bossId)
    {
        // AddUnlockedBoss returns false for a boss already unlocked, so repeated calls do not
        // rewrite the file.
        if (Data.AddUnlockedBoss(bossId))
            Save();
    }

    /// <summary>ボスの欠片を足す（増えたときだけ保存）。合計を返す</summary>
    public static int AddBossShards(string bossId, int amount)
    {
        int total = Data.AddBossShards(bossId, amount);
        // Whether to save depends only on the requested amount being positive, not on what the
        // total became.
        if (amount > 0)
            Save();
        return total;
    }

    /// <summary>持ち物を足す（増えたときだけ保存）。合計を返す</summary>
    public static int AddItem(string itemId, int amount)
    {
        int total = Data.AddItem(itemId, amount);
        if (amount > 0)
            Save();
        return total;
    }

    public static bool AddWeapon(WeaponInstance weapon)
    {
        // A weapon that Data rejects leaves the file untouched, and false is returned.
        bool added = Data.AddWeapon(weapon);
        if (!added)
            return false;
        Save();
        return true;
    }

    /// <summary>ランの結果を記録して保存する</summary>
    public static void ReportRun(string runId, int reachedWave, bool completed, int difficulty = 0)
    {
        // Every run report is saved, whatever it changed.
        Data.ReportRun(runId, reachedWave, completed, difficulty);
        Save();
    }

    /// <summary>ステージをクリア済みにする（初めてのときだけ保存）</summary>
    public static bool MarkStageCleared(string stageId)
    {
        if (!Data.AddClearedStage(stageId))
            return false; // 2周目以降は記録するものがない

        Save();
        return true;
    }

    public static void AddMetaPoints(int amount)
    {
        // Zero and negative amounts are ignored, so points cannot be taken away here; spending
        // goes through TrySpendMetaPoints.
        if (amount <= 0)
            return;

        Data.AddMetaPoints(amount);
        Save();
    }

    /// <summary>ポイントを使えたときだけ保存する</summary>
    public static bool TrySpendMetaPoints(int amount)
    {
        // When Data refuses the spend, nothing is saved and false is returned.
        if (!Data.TrySpendMetaPoints(amount))
            return false;

        Save();
        return true;
    }

    /// <summary>遊んだ記録を消して最初からにする（オプション設定は残す）</summary>
    public static void ResetProgress()
    {
        Data.ResetProgress();
        // Play time restarts from this moment.
        playTimeCountedAt = Time.realtimeSinceStartup; // 遊んだ時間は、最初からにした時から数える
        Save();
        Debug.Log("[セーブ] 遊んだ記録を消して、最初からにしました(オプション設定は残しています)。");
    }

    /// <summary>セーブファイルを消す</summary>
    public static void DeleteSaveFile()
    {
        try
        {
            // Removes defense_save.json with its .tmp and .bak; slot files are kept.
            DeleteWithLeftovers(FilePath);
        }
        catch (Exception e)
        {
            Debug.LogError($"[セーブ] 削除に失敗しました: {e.Message}");
        }

        // Dropping the cache makes the next Data access run Load, which starts a new SaveData when
        // no file is found. This also runs if the delete threw, in which case Load reads whatever
        // file remains.
        cachedData = null;
        playTimeCountedAt = Time.realtimeSinceStartup;
        Debug.Log("[セーブ] セーブデータを削除しました。");
    }

    /// <summary>
    /// 前の保存先（会社名が違うフォルダ）にあるセーブを、一度だけ今の保存先に写す。
    /// 写したあとは目印のファイルを置き、もう写さない。
    /// </summary>
    private static void ImportOldCompanySaveOnce()
    {
        if (oldCompanyImportChecked)
            return;
        // Set before the try, so a failed import is not retried during this launch.
        oldCompanyImportChecked = true;

        try
        {
            string newFolder = Application.persistentDataPath;
            // Goes two levels up from persistentDataPath, for example from root/company/product to
            // root, where the earlier folder sits beside the current company folder.
            string companyRoot = Path.GetDirectoryName(Path.GetDirectoryName(newFolder));
            // A path with fewer than two parent levels skips the import.
            if (string.IsNullOrEmpty(companyRoot))
                return;

            string oldFolder = Path.Combine(companyRoot, OldCompanyName, Application.productName);
            string markerPath = Path.Combine(newFolder, OldCompanyImportedMarker);

            // If the earlier location resolves to the current folder there is nothing to import.
            // The comparison ignores case.
            if (string.Equals(Path.GetFullPath(oldFolder), Path.GetFullPath(newFolder),
                    StringComparison.OrdinalIgnoreCase))
                return;
            // A marker already in the current folder means an earlier launch did this check.
            if (!Directory.Exists(oldFolder) || File.Exists(markerPath))
                return;

            // Copies into the current data folder and its Trial subfolder. The marker is written
            // even when nothing was copied, so an earlier folder with no saves is checked only
            // once.
            int copiedCount = CopySaves(oldFolder, newFolder);
            Directory.CreateDirectory(newFolder);
            File.WriteAllText(markerPath,
                $"{oldFolder} のセーブを確かめました(写したファイル {copiedCount} 個)。このファイルがある間は、もう写しません。");

            if (copiedCount > 0)
                Debug.Log($"[セーブ] 前の保存先のセーブ {copiedCount} 個を引き継ぎました({oldFolder} → {newFolder})");
        }
        catch (Exception importError)
        {
            // Any failure is logged and the game continues with whatever is in the current folder.
            // In that case no marker is written, so the next launch tries again.
            Debug.LogWarning($"[セーブ] 前の保存先のセーブを引き継げませんでした: {importError.Message}");
        }
    }

    /// <summary>
    /// フォルダと、その中の Trial フォルダのセーブを写す。写したファイルの数を返す。
    /// </summary>
    public static int CopySaves(string fromFolder, string toFolder)
    {
        // The two folder pairs are handled independently, so one can receive saves even if the
        // other already has some.
        return CopySaveFiles(fromFolder, toFolder)
             + CopySaveFiles(Path.Combine(fromFolder, TrialFolderName), Path.Combine(toFolder, TrialFolderName));
    }

    /// <summary>
    /// 写し先にセーブがないときだけ、セーブファイルを写す。写したファイルの数を返す。
    /// </summary>
    private static int CopySaveFiles(string fromFolder, string toFolder)
    {
        if (!Directory.Exists(fromFolder))
            return 0;

        string[] candidates = Directory.GetFiles(fromFolder, SaveFilePattern);
        if (candidates.Length == 0)
            return 0;

        // If the destination already holds any matching save, the whole folder is skipped, so
        // existing saves are never mixed with or overwritten by older ones.
        if (Directory.Exists(toFolder) && Directory.GetFiles(toFolder, SaveFilePattern).Length > 0)
            return 0;

        Directory.CreateDirectory(toFolder);
        // File.Copy without overwrite throws if a name already exists, which ends the import
        // through the caller's catch.
        foreach (string path in candidates)
            File.Copy(path, Path.Combine(toFolder, Path.GetFileName(path)));
        return candidates.Length;
    }

    // ------------------------------------------------------------
    // 内部処理（外からは使わない）
    // ------------------------------------------------------------

    /// <summary>
    /// セーブファイルを読む。壊れていたら1つ前の保存、それもなければ新しいデータで始める。
    /// </summary>
    private static SaveData Load()
    {
        // Restoring a leftover .tmp first means an interrupted Save is recovered instead of
        // falling through to the older .bak.
        RecoverInterruptedWrite(FilePath);
        if (!File.Exists(FilePath))
        {
            Debug.Log($"[セーブ] セーブファイルがないため、新しいデータで始めます(保存先:{FilePath})");
            return new SaveData();
        }

        try
        {
            string json = File.ReadAllText(FilePath);
            SaveData data = JsonUtility.FromJson<SaveData>(json);
            // A null parse result is turned into an exception, so it takes the same path as
            // unreadable JSON.
            if (data == null)
                throw new System.IO.InvalidDataException("ファイルの中身が空です。");

            Migrate(data);
            Debug.Log($"[セーブ] 読み込みました(ポイント {data.MetaPoints}、解放ボス {data.UnlockedBossIds.Count}体)");
            return data;
        }
        catch (Exception e)
        {
            // The broken file is copied to .broken first, because the next Save would replace it.
            BackUpBrokenFile();
            // Falls back to the .bak kept by the last successful write. Only if that also fails
            // does play restart from new data.
            SaveData fallback = LoadBackup(FilePath);
            if (fallback != null)
            {
                Debug.LogError($"[セーブ] 読み込みに失敗しました。1つ前の保存から続けます: {e.Message}");
                return fallback;
            }
            Debug.LogError($"[セーブ] 読み込みに失敗しました。新しいデータで始めます: {e.Message}");
            return new SaveData();
        }
    }

    /// <summary>
    /// 古いバージョンのセーブを、今のバージョンに合わせる。
    /// </summary>
    private static void Migrate(SaveData data)
    {
        // A save from a newer build keeps its version number and skips every step below.
        if (data.Version > 18)
        {
            Debug.LogWarning($"[セーブ] このゲームより新しいバージョン({data.Version})のセーブデータです。読み込めない項目がある可能性があります。");
            return;
        }

        // Each step checks Version < N on its own, so an old save runs every later step in order.
        // For example, a version 5 save runs steps 6 through 18 and then gets version 18.
        if (data.Version < 2)
        {
            data.ResetOptionsToDefault();
            Debug.Log("[セーブ] バージョン1のセーブデータを、バージョン2に変換しました(オプション設定に初期値を入れました)。");
        }

        if (data.Version < 3)
        {
            // AddClearedStage returns false when the stage is already cleared, so this log appears
            // only when the stage was newly added.
            if (data.IsBossUnlocked(LegacyStage1BossId) && data.AddClearedStage(LegacyStage1Id))
                Debug.Log($"[セーブ] {LegacyStage1BossId} が解放済みなので、{LegacyStage1Id} をクリア済みにしました。");
            Debug.Log("[セーブ] バージョン2までのセーブデータを、バージョン3に変換しました(クリア状況を足しました)。");
        }

        // Steps that only log change nothing. Fields missing from older JSON keep whatever default
        // SaveData gives them.
        if (data.Version < 4)
        {
            Debug.Log("[セーブ] バージョン3までのセーブデータを、バージョン4に変換しました(ボスの欠片を足しました。欠片は0から)。");
        }

        if (data.Version < 5)
        {
            Debug.Log("[セーブ] バージョン4までのセーブデータを、バージョン5に変換しました(ランの記録を足しました)。");
        }

        if (data.Version < 6)
        {
            Debug.Log("[セーブ] バージョン5までのセーブデータを、バージョン6に変換しました(限界突破を足しました)。");
        }

        if (data.Version < 7)
        {
            Debug.Log("[セーブ] バージョン6までのセーブデータを、バージョン7に変換しました(難易度ごとの記録を足しました)。");
        }

        if (data.Version < 8)
        {
            Debug.Log("[セーブ] バージョン7までのセーブデータを、バージョン8に変換しました(持ち物を足しました。持ち物は空から)。");
        }

        if (data.Version < 9)
        {
            Debug.Log("[セーブ] バージョン8までのセーブデータを、バージョン9に変換しました(武器と装備を足しました。武器は空から)。");
        }

        if (data.Version < 10)
        {
            Debug.Log("[セーブ] バージョン9までのセーブデータを、バージョン10に変換しました(アビリティのレベルを足しました。全部 Lv1 から)。");
        }

        if (data.Version < 11)
        {
            Debug.Log("[セーブ] バージョン10までのセーブデータを、バージョン11に変換しました(服の選択を足しました。全員が標準の服から)。");
        }

        if (data.Version < 12)
        {
            // すでに進行しているセーブは、チュートリアルを飛ばした扱いにする
            if (data.HasProgress)
                data.TutorialState = TutorialState.Skipped;
            Debug.Log($"[セーブ] バージョン11までのセーブデータを、バージョン12に変換しました(チュートリアルの状態を足しました:{data.TutorialState})。");
        }

        if (data.Version < 13)
        {
            data.BackfillRunExtractions();
            Debug.Log("[セーブ] バージョン12までのセーブデータを、バージョン13に変換しました(脱出の成功回数を足しました。踏破の回数から数えました)。");
        }

        if (data.Version < 14)
        {
            Debug.Log("[セーブ] バージョン13までのセーブデータを、バージョン14に変換しました(部隊編成を足しました。最初の編成を使います)。");
        }

        if (data.Version < 15)
        {
            Debug.Log("[セーブ] バージョン14までのセーブデータを、バージョン15に変換しました(ラボの施設のレベルを足しました。全部 Lv0 です)。");
        }

        if (data.Version < 16)
        {
            Debug.Log("[セーブ] バージョン15までのセーブデータを、バージョン16に変換しました(好感度と物語の進み具合を足しました。全員 0・何も見ていない状態です)。");
        }

        if (data.Version < 17)
        {
            Debug.Log("[セーブ] バージョン16までのセーブデータを、バージョン17に変換しました(ホームの案内を足しました。どの画面もまだ見ていない状態です)。");
        }

        if (data.Version < 18)
        {
            // 前からのセーブは、言語をもう選んだ扱いにする
            data.LanguagePicked = true;
            Debug.Log("[セーブ] バージョン17までのセーブデータを、バージョン18に変換しました(言語は今のまま使います)。");
        }

        // Set after every needed step has run, so a later read of this data skips all steps.
        data.Version = 18;
    }

    /// <summary>壊れたファイルを残しておく（次の保存で上書きされてしまうので）</summary>
    private static void BackUpBrokenFile()
    {
        try
        {
            // Overwrites any earlier .broken, so only the most recent broken copy is kept.
            File.Copy(FilePath, FilePath + ".broken", true);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[セーブ] 壊れたファイルの退避にも失敗しました: {e.Message}");
        }
    }
}

/// <summary>
/// 保存枠の一覧に出す、枠の中身のまとめ。
/// </summary>
public class SaveSlotInfo
{
    /// <summary>
    /// The number passed in, kept even for empty or broken entries.
    /// </summary>
    public int Slot { get; private set; }

    /// <summary>枠にファイルがあるか</summary>
    public bool Exists { get; private set; }

    /// <summary>ファイルが壊れていて読めないか</summary>
    public bool IsBroken { get; private set; }

    /// <summary>保存した日時（UTC の Ticks）</summary>
    public long SavedAtUtcTicks { get; private set; }

    /// <summary>遊んだ時間（秒）</summary>
    public double PlaySeconds { get; private set; }

    /// <summary>持っているポイント</summary>
    public int MetaPoints { get; private set; }

    /// <summary>物語の章の番号（まだどの章も始まっていなければ 0）</summary>
    public int ChapterIndex { get; private set; }

    /// <summary>好感度がいちばん高いキャラの ID</summary>
    public string TopAffectionUnitId { get; private set; } = "";

    /// <summary>いちばん高い好感度</summary>
    public int TopAffection { get; private set; }

    /// <summary>保存した日時（ローカル時刻）。記録がなければ null</summary>
    public DateTime? SavedAtLocal => SavedAtUtcTicks > 0
        ? new DateTime(SavedAtUtcTicks, DateTimeKind.Utc).ToLocalTime()
        : (DateTime?)null;

    /// <summary>
    /// Private, so entries are built only through Empty, Broken and From.
    /// </summary>
    private SaveSlotInfo() { }

    /// <summary>空の枠</summary>
    public static SaveSlotInfo Empty(int slot) => new SaveSlotInfo { Slot = slot };

    /// <summary>壊れていて読めない枠</summary>
    public static SaveSlotInfo Broken(int slot) => new SaveSlotInfo { Slot = slot, Exists = true, IsBroken = true };

    /// <summary>読めたセーブから、枠のまとめを作る</summary>
    public static SaveSlotInfo From(int slot, SaveData data)
    {
        // Copies summary fields only; the entry keeps no reference to the SaveData it was read
        // from.
        return new SaveSlotInfo
        {
            Slot = slot,
            Exists = true,
            SavedAtUtcTicks = data.SavedAtUtcTicks,
            PlaySeconds = data.PlaySeconds,
            MetaPoints = data.MetaPoints,
            ChapterIndex = GetChapterIndex(data),
            TopAffectionUnitId = data.GetTopAffectionUnitId(out int topScore),
            TopAffection = topScore
        };
    }

    /// <summary>見た章の始まりのうち、いちばん後ろの章の番号（1 から）。どれも見ていなければ 0</summary>
    private static int GetChapterIndex(SaveData data)
    {
        // Scans from the last ID backwards, so the latest chapter seen wins. For example, a save
        // that saw ch1_start and ch3_start gives 3, and one that saw final_start gives 4.
        for (int index = ChapterStartEventIds.Length - 1; index >= 0; index--)
        {
            if (data.HasSeenStoryEvent(ChapterStartEventIds[index]))
                return index + 1;
        }
        return 0;
    }

    /// <summary>各章の始まりのイベントの ID（章の順）</summary>
    private static readonly string[] ChapterStartEventIds =
    {
        "ch1_start",
        "ch2_start",
        "ch3_start",
        "final_start"
    };
}
