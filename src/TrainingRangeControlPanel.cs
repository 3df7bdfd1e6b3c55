/*
 * Connects the training-range option buttons to a TrainingRangeDirector and shows which option is
 * current. OnEnable builds one click action per button in the spawn-mode, attack and speed groups;
 * each action calls the matching director setter with the button's index and then Refresh, and
 * OnDisable removes exactly those actions. Refresh reads the director's current values back, and
 * Paint recolours every button, its label and its Glow child, so the display follows the director
 * rather than the last click.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 練習場の切り替えパネル(出し方・敵の攻撃・速さを、それぞれ段階のボタンで選ぶ)。
//
// ここは「押されたら director に伝える」「今どれが選ばれているかを絵に出す」ことだけを持つ。
// 並び方と形は、ボタンを作る側が持つ。
//
// 【どう置くか】
//   Canvas の下のパネルにこのスクリプトをつけ、押すボタン・director・やり直しのボタンを差し込む。
public class TrainingRangeControlPanel : MonoBehaviour
{
    [Tooltip("出し方のボタン。上から 単体・集団・大群 の順")]
    [SerializeField] private Button[] modeButtons = new Button[0];

    [Tooltip("敵の攻撃のボタン。上から なし・弱い・本番並み の順")]
    [SerializeField] private Button[] attackButtons = new Button[0];

    [Tooltip("【TR-S】速さのボタン。上から ×1・×2・×4 の順")]
    [SerializeField] private Button[] speedButtons = new Button[0];

    [SerializeField] private TrainingRangeDirector director;

    [Tooltip("選んでいないボタンの色")]
    [SerializeField] private Color normalColor = new Color(0.16f, 0.17f, 0.19f, 1f);

    [Tooltip("選んでいるボタンの色")]
    [SerializeField] private Color selectedColor = new Color(0.25f, 0.55f, 0.85f, 1f);

    [Tooltip("【TD-2】選んでいないボタンの文字の色")]
    [SerializeField] private Color normalTextColor = new Color(0.92f, 0.93f, 0.95f, 1f);

    [Tooltip("【TD-2】選んでいるボタンの文字の色(明るい地の上でも読めるよう、暗い色)")]
    [SerializeField] private Color selectedTextColor = new Color(0.06f, 0.05f, 0.04f, 1f);

    [SerializeField] private Button resetButton;

    private const string GlowName = "Glow"; // 選んでいるボタンの縁の子の名前

    // 外すときに同じ相手を渡せるよう、つないだ処理をそのまま覚えておく
    private UnityEngine.Events.UnityAction[] modeActions = new UnityEngine.Events.UnityAction[0];
    private UnityEngine.Events.UnityAction[] attackActions = new UnityEngine.Events.UnityAction[0];
    private UnityEngine.Events.UnityAction[] speedActions = new UnityEngine.Events.UnityAction[0];

    private void OnEnable()
    {
        // With no director, no listeners are added and the action arrays keep their previous
        // contents, so OnDisable removes only what an earlier successful OnEnable added.
        if (director == null)
        {
            Debug.LogWarning("[練習場] 切り替えパネルの Director が未設定です。", this);
            return;
        }

        // The arrays are rebuilt on every enable because each lambda is a new delegate, and
        // RemoveListener needs these exact instances to detach them.
        modeActions = new UnityEngine.Events.UnityAction[modeButtons.Length];
        for (int i = 0; i < modeButtons.Length; i++)
        {
            // The cast makes the button order follow TrainingSpawnMode's numeric values, so index
            // 1 selects the value 1.
            TrainingSpawnMode mode = (TrainingSpawnMode)i;
            modeActions[i] = () => { director.SetSpawnMode(mode); Refresh(); };
            if (modeButtons[i] != null)
            {
                modeButtons[i].onClick.AddListener(modeActions[i]);
            }
        }

        attackActions = new UnityEngine.Events.UnityAction[attackButtons.Length];
        for (int i = 0; i < attackButtons.Length; i++)
        {
            // The index is copied into a loop-local before capture, because capturing i itself
            // would leave every lambda seeing its final value.
            int level = i;
            attackActions[i] = () => { director.SetAttackLevel(level); Refresh(); };
            if (attackButtons[i] != null)
            {
                attackButtons[i].onClick.AddListener(attackActions[i]);
            }
        }

        speedActions = new UnityEngine.Events.UnityAction[speedButtons.Length];
        for (int i = 0; i < speedButtons.Length; i++)
        {
            int level = i;
            speedActions[i] = () => { director.SetSpeedLevel(level); Refresh(); };
            if (speedButtons[i] != null)
            {
                speedButtons[i].onClick.AddListener(speedActions[i]);
            }
        }

        if (resetButton != null)
        {
            // OnDisable can remove this later because a delegate made from the same method and
            // target compares equal.
            resetButton.onClick.AddListener(director.ResetRange);
        }

        Refresh();
    }

    private void OnDisable()
    {
        // Bounded by both lengths, so when there are fewer actions than buttons, only buttons that
        // have an action are touched.
        for (int i = 0; i < modeButtons.Length && i < modeActions.Length; i++)
        {
            if (modeButtons[i] != null)
            {
                modeButtons[i].onClick.RemoveListener(modeActions[i]);
            }
        }
        for (int i = 0; i < attackButtons.Length && i < attackActions.Length; i++)
        {
            if (attackButtons[i] != null)
            {
                attackButtons[i].onClick.RemoveListener(attackActions[i]);
            }
        }
        for (int i = 0; i < speedButtons.Length && i < speedActions.Length; i++)
        {
            if (speedButtons[i] != null)
            {
                speedButtons[i].onClick.RemoveListener(speedActions[i]);
            }
        }
        if (resetButton != null && director != null)
        {
            resetButton.onClick.RemoveListener(director.ResetRange);
        }
    }

    // いま選んでいるボタンに分かる印を出す(色と、縁の子の見せ方)
    private void Refresh()
    {
        if (director == null)
        {
            return;
        }

        // Every group is repainted on each click, not only the clicked one. Example: with
        // SpeedLevel 1, speed button index 1 (×2) is painted selected and the other speed buttons
        // normal.
        for (int i = 0; i < modeButtons.Length; i++)
        {
            Paint(modeButtons[i], i == (int)director.SpawnMode);
        }
        for (int i = 0; i < attackButtons.Length; i++)
        {
            Paint(attackButtons[i], i == director.AttackLevel);
        }
        for (int i = 0; i < speedButtons.Length; i++)
        {
            Paint(speedButtons[i], i == director.SpeedLevel);
        }
    }

    private void Paint(Button button, bool selected)
    {
        if (button == null)
        {
            return;
        }

        if (button.targetGraphic != null)
        {
            button.targetGraphic.color = selected ? selectedColor : normalColor;
        }

        // 選んでいるかどうかを、地の色だけでなく文字の色でも分かるようにする。
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        // The lookup includes inactive children and takes the first TMP_Text found, which can be
        // on the button itself.
        if (label != null)
        {
            label.color = selected ? selectedTextColor : normalTextColor;
        }

        // Transform.Find with a plain name looks only at direct children, so the Glow object must
        // sit right under the button; buttons without one skip this step.
        Transform glow = button.transform.Find(GlowName);
        if (glow != null)
        {
            glow.gameObject.SetActive(selected);
        }
    }
}
