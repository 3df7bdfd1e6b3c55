/*
 * Keeps a column of buttons, one per unlocked boss, cloned from a hidden template and offset by a
 * fixed step. Boss unlocks, units being spawned, dying or removed, and language changes only set a
 * dirty flag. LateUpdate then rebuilds at most once per frame. A click comes back through
 * SelectBoss with the boss's position in the unlocked list and is forwarded to the placement
 * controller.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 開放済みのボスを、ボタンの列としてゲーム画面に並べる。
/// ボスは平気で複数集まるので、この列は0個にもなれば、いくらでも伸びる。
///
/// ボスが開放されたら、対応するボタンを増やす。見本のボタンを複製して出すので、
/// 見本の「位置・大きさ・中央のボタンに見えるか」の設定が、増えたボタンにも
/// そのまま引き継がれる。
/// </summary>
public class BossButtonList : MonoBehaviour
{
    [Header("参照")]
    [Tooltip("解放状況を持っているクラス")]
    [SerializeField] private BossUnlockManager bossUnlockManager;

    [Tooltip("ボスを選ぶ時に呼ぶ相手")]
    [SerializeField] private PlacementController placementController;

    [Tooltip("ボタンの見本。非表示にしておき、ボスの数だけ複製して使う。見本の位置が1つ目のボタンの位置になる")]
    [SerializeField] private BossButtonItem buttonTemplate;

    [Header("並べ方")]
    [Tooltip("2つ目からのボタンを、1つ前からどれだけずらすか(画面の大きさ 1920×1080 の時の値)。上に積むなら Y をプラスにする")]
    [SerializeField] private Vector2 step = new Vector2(0f, 95f);

    private readonly List<BossButtonItem> items = new List<BossButtonItem>();

    // 変わった時だけ作り直す(Update で毎回作らない)
    private bool isDirty = true;

    private void OnEnable()
    {
        GameEvents.OnBossUnlocked += HandleBossUnlocked;
        GameEvents.OnUnitSpawned += HandleUnitChanged;
        GameEvents.OnUnitDied += HandleUnitChanged;
        GameEvents.OnUnitRemoved += HandleUnitChanged;
        Loc.OnLanguageChanged += MarkDirty;
        // Events may have been missed while the list was disabled, so a rebuild is forced on the
        // next LateUpdate.
        isDirty = true;
    }

    private void OnDisable()
    {
        GameEvents.OnBossUnlocked -= HandleBossUnlocked;
        GameEvents.OnUnitSpawned -= HandleUnitChanged;
        GameEvents.OnUnitDied -= HandleUnitChanged;
        GameEvents.OnUnitRemoved -= HandleUnitChanged;
        Loc.OnLanguageChanged -= MarkDirty;
    }

    private void Start()
    {
        // 見本は表示用。残しておくと、左上に細い四角が1つ出てしまう
        if (buttonTemplate != null) buttonTemplate.gameObject.SetActive(false);
        isDirty = true;
    }

    private void HandleBossUnlocked(BossData boss)
    {
        // 作り直しは後追いで行う(解放が重なっても、算出と並びは1回にまとまる)
        isDirty = true;
    }

    private void HandleUnitChanged(Unit unit)
    {
        // 置かれている数が変わると、対応する表示を差し替える必要がある
        isDirty = true;
    }

    private void MarkDirty()
    {
        isDirty = true;
    }

    private void LateUpdate()
    {
        if (!isDirty) return;
        // The flag is cleared before Refresh, so any event raised during the rebuild schedules
        // another pass on a later frame.
        isDirty = false;
        Refresh();
    }

    /// <summary>
    /// ボタンから報告される、複数ボス対応の配置モードへの入口。
    /// </summary>
    /// <param name="index">解放済みボスの一覧での番号。</param>
    public void SelectBoss(int index)
    {
        if (placementController != null) placementController.SelectUnlockedBossByIndex(index);
    }

    /// <summary>
    /// 解放済みのボスの数だけ、ボタンを並べ直す。
    /// </summary>
    private void Refresh()
    {
        if (bossUnlockManager == null || buttonTemplate == null) return;

        IReadOnlyList<BossData> unlocked = bossUnlockManager.UnlockedBosses;
        // Without a current config, a boss counts as full once one of it is on the field.
        int maxPerType = GameEvents.CurrentConfig != null ? GameEvents.CurrentConfig.MaxBossPerType : 1;

        // 足りないボタンは見本から作る(見本の位置からずらして並べる)
        while (items.Count < unlocked.Count)
        {
            BossButtonItem added = Instantiate(buttonTemplate, buttonTemplate.transform.parent, false);
            added.name = $"BossButton_{items.Count}";
            added.GetComponent<RectTransform>().anchoredPosition =
                buttonTemplate.GetComponent<RectTransform>().anchoredPosition + step * items.Count;
            added.gameObject.SetActive(true);
            items.Add(added);
        }

        // 多すぎるボタンは隠す(作ったものは減らさず、必要になったら見せ直す)
        for (int i = 0; i < items.Count; i++)
        {
            // Setup runs on every pass because the unlocked list is kept sorted, so a new unlock
            // can shift which boss sits at each index.
            bool show = i < unlocked.Count;
            items[i].gameObject.SetActive(show);
            if (!show) continue;

            items[i].Setup(unlocked[i], i, this);
            // A boss is full when its count on the field reaches maxPerType.
            items[i].Render(UnitRegistry.CountOnField(unlocked[i]) >= maxPerType);
        }
    }
}
