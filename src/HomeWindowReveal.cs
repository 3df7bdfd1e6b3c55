using UnityEngine;

/// <summary>
/// 【ホームのポップアップの出し方】開くたんびにふわっと大きくなる見た目だけの効果(表示計画の書き込み =
/// 計画DC の決めの置き方=見た目のスクリプトに足す決め)。
///
/// 【出し方】0.18 秒で、元の大きさの 96％から 100％へ・下へ 16px のところから元の場所へ・透明から
/// 不透明へ。出す組はプレハブ化して HomePopupWindow.Windows から引くので(ハンドラの書き方・プレハブ化の
/// .cs のコメント)、見出しの書き替えと移動
/// (anchoredPosition だけ)は効果の外に置かれて壊れない。大きさは scale(effectRoot = キャンバス直下に置く
/// ので width/height が 0 になって layout が効かない)、位置は anchoredPosition、見え方は CanvasGroup で動かす
/// (returnShort・3日後アイコンのポンと同じ書き方)。盤面クリックの内側も効果の外(Overlay キャンバスの直下)。
/// 閉じる時は後片付け用の AddComponent の前から無効にしてあるので、この値は戻らない = OnDisable で1,0を
/// 入れ直して次に作り直す時に残らないようにする。
/// </summary>
public class HomeWindowReveal : MonoBehaviour
{
    // ----- 動き(仮置き) -----
    [Header("動き(仮置き)")]
    [Tooltip("開ききるまでの時間(秒)")]
    [SerializeField]
    [Min(0.01f)]
    private float duration = 0.18f;

    [Tooltip("出だしの大きさ(1 がふつう)")]
    [SerializeField]
    [Range(0.5f, 1f)]
    private float startScale = 0.96f;

    [Tooltip("出だしに下へずらす距離(px)")]
    [SerializeField]
    [Min(0f)]
    private float rise = 16f;

    private RectTransform rect;
    private CanvasGroup group;
    private Vector2 home;
    private bool prepared;
    private bool playing;
    private float time;

    void Prepare()
    {
        // Runs once, so home is the position at the first enable. Apply(1) on disable puts the
        // window back there.
        if (prepared) return;
        prepared = true;
        rect = (RectTransform)transform;
        home = rect.anchoredPosition;
        // A CanvasGroup is added when missing, since alpha is driven through it.
        if (!TryGetComponent(out group)) group = gameObject.AddComponent<CanvasGroup>();
    }

    void OnEnable()
    {
        Prepare();
        // Every enable restarts the open animation from t = 0.
        time = 0f;
        playing = true;
        Apply();
    }

    void OnDisable()
    {
        // 【戻す決め】止める前に最後の形(元の大きさ・透明なし)に直す = 次に開いた時は表示計画の出し方(96％・下16px)
        // のまま、ふつうの小窓を置き換えた時も動いている途中の値がページを越えて残らない。effectRoot がホームの
        // HomeSceneDirector ごと消えた後(ゲーム画面を出ていない右クリック)も、このコンポーネントが生きている限り
        // 動く(表示計画の作り直しが重ならない作り直しと同じ離れた祖父)
        playing = false;
        // Snaps to the end state (scale 1, home position, alpha 1) so a half-played pose is not
        // left behind.
        Apply(1f);
    }

    void Update()
    {
        if (!playing) return;
        // Unscaled time, so the window still opens while timeScale is 0.
        time += Time.unscaledDeltaTime;
        Apply();
    }

    void Apply()
    {
        // duration has a minimum of 0.01, so this never divides by zero.
        float t = Mathf.Clamp01(time / duration);
        // Per-frame updates stop once t reaches 1.
        Apply(t);
        // 終わったら 毎回の更新をやめる(今日の新規設計の「アニメは Update でやる・止まっているポップアップは動かさない」)
        if (t >= 1f) playing = false;
    }

    void Apply(float t)
    {
        // Apply can be reached before Prepare has run; nothing is set until rect exists.
        if (rect == null) return;
        // Cubic ease-out. At t 0.5, eased is 0.875: scale 0.96 + 0.04 × 0.875 = 0.995, and the
        // offset is -16 × 0.125 = -2 px.
        float eased = 1f - Mathf.Pow(1f - t, 3f);
        float scale = Mathf.Lerp(startScale, 1f, eased);
        rect.localScale = new Vector3(scale, scale, 1f);
        rect.anchoredPosition = home + new Vector2(0f, -rise * (1f - eased));
        // Alpha follows t linearly, not the eased curve, so it is 0.5 at t 0.5.
        group.alpha = t;
    }
}
