/*
 * Runs the capsule rampage in a lab stage, one capsule at a time. Begin is called with a wave
 * number, takes the first capsule that holds a boss and has not broken, and starts Run. Run shows
 * the alarm for RampageWarningSeconds, marks the capsule broken, swaps its visuals and calls
 * SpawnBoss. SpawnBoss places the boss a step in front of the capsule, weakens it with the data's
 * multipliers and announces it as a boss. The running field allows only one alarm at a time. A
 * game end stops a pending alarm and blocks every later Begin.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// 研究所のギミック②培養槽の暴走。検体保管区に並んだ BOSS のカプセルのうち1つが、警報のあとに割れて、
/// 中の BOSS が東通路へ出てくる。培養の途中なので、ふつうのボスより弱い(LabGimmickData の倍率)。
/// いつ起こすかは LabGimmickDirector が決めて Begin を呼ぶ。割れたカプセルは元に戻らない。
/// </summary>
public class LabRampage : MonoBehaviour
{
    /// <summary>
    /// These set the siren's 3D falloff through SpatialAudio.Make3D in Awake.
    /// </summary>
    private const float SoundMinDistance = 20f;
    private const float SoundMaxDistance = 200f;

    /// <summary>1つのカプセル(中の BOSS と、割れる前後の見た目)。</summary>
    [Serializable]
    private class Capsule
    {
        [Tooltip("カプセルの位置と向き。BOSS はこの前(+Z)へ出てくる")]
        [SerializeField] private Transform point;
        [Tooltip("中にいる BOSS")]
        [SerializeField] private BossData boss;
        [Tooltip("割れる前の見た目(ガラスと液)")]
        [SerializeField] private GameObject intact;
        [Tooltip("割れた後の見た目(空でもよい)")]
        [SerializeField] private GameObject broken;

        public Transform Point => point;
        public BossData Boss => boss;
        public GameObject Intact => intact;
        public GameObject Broken => broken;
    }

    [Tooltip("ギミックの数値(Assets/Data/LabGimmickData)")]
    [SerializeField] private LabGimmickData data;

    /// <summary>
    /// Array order is the break order, because FindNextCapsule scans from index 0.
    /// </summary>
    [Tooltip("BOSS のカプセル。上から順に割れる")]
    [SerializeField] private Capsule[] capsules = new Capsule[0];

    [Header("警報")]
    [Tooltip("警報の間だけ回る回転灯(ふだんは隠す)")]
    [SerializeField] private GameObject[] beacons = new GameObject[0];
    [Tooltip("警報の間だけ出す文字")]
    [SerializeField] private TMPro.TextMeshPro warningLabel;
    [Tooltip("警報のサイレン")]
    [SerializeField] private AudioClip sirenClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    private AudioSource sirenSource;
    /// <summary>
    /// Parallel to capsules by index. An entry becomes true once its capsule breaks and is never
    /// set back.
    /// </summary>
    private bool[] brokenFlags = new bool[0];
    /// <summary>
    /// Non-null from Begin until the alarm ends or the game ends.
    /// </summary>
    private Coroutine running;
    /// <summary>
    /// Set on game end and never cleared here, so after that Begin always returns early.
    /// </summary>
    private bool isGameEnded;

    /// <summary>まだ割れていない(BOSS の入った)カプセルが残っているか。数値が無ければ false。</summary>
    public bool HasCapsuleLeft => data != null && FindNextCapsule() >= 0;

    private void Awake()
    {
        if (data == null)
        {
            Debug.LogWarning($"[培養槽の暴走] {name} に数値(LabGimmickData)が付いていないので、暴走は起こしません。", this);
        }

        // Sized once here. Run enlarges it if capsules grows later.
        brokenFlags = new bool[capsules != null ? capsules.Length : 0];

        // The siren source is made even when data is missing; SetWarning still guards against a
        // missing clip.
        sirenSource = SpatialAudio.CreateSource(transform, "RampageSiren", output);
        SpatialAudio.Make3D(sirenSource, SoundMinDistance, SoundMaxDistance);
        sirenSource.loop = true;
        sirenSource.clip = sirenClip;

        // Beacons, label and siren start off, so the scene shows no alarm until Begin.
        SetWarning(false);
    }

    private void OnEnable()
    {
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleGameEnded(bool isVictory)
    {
        // After the end no capsule breaks, even one whose alarm is already sounding.
        isGameEnded = true;
        // Stopping during the wait leaves the capsule intact and unflagged, because the flag is
        // set only after the wait.
        if (running != null)
        {
            StopCoroutine(running);
            running = null;
        }
        SetWarning(false);
    }

    /// <summary>警報を鳴らし、しばらくして次のカプセルを割って BOSS を出す。警報の最中か、割れるカプセルが無ければ何もしない。</summary>
    public void Begin(int waveNumber)
    {
        // A second Begin during an alarm is dropped, not queued.
        if (running != null || isGameEnded || data == null)
        {
            return;
        }

        int index = FindNextCapsule();
        if (index < 0)
        {
            return;
        }

        running = StartCoroutine(Run(index, waveNumber));
    }

    private IEnumerator Run(int index, int waveNumber)
    {
        // index + 1 makes the capsule number in the log start at 1.
        Debug.Log($"[培養槽の暴走] ウェーブ{waveNumber}:警報。{data.RampageWarningSeconds:0.#}秒後にカプセル{index + 1}が割れます。", this);
        SetWarning(true);
        // WaitForSeconds uses scaled time, so the alarm stretches while the game is slowed and
        // holds while timeScale is 0.
        yield return new WaitForSeconds(data.RampageWarningSeconds);
        SetWarning(false);
        // Cleared before spawning, so the next rampage may begin even if this one fails to spawn.
        running = null;

        Capsule capsule = capsules[index];
        // The flags grow with the capsule list, in case it was filled after Awake.
        if (brokenFlags.Length < capsules.Length) Array.Resize(ref brokenFlags, capsules.Length);
        // The flag is set before the spawn, so a capsule whose boss fails to spawn is still used
        // up.
        brokenFlags[index] = true;
        if (capsule.Intact != null) capsule.Intact.SetActive(false);
        if (capsule.Broken != null) capsule.Broken.SetActive(true);

        SpawnBoss(capsule, waveNumber);
    }

    private void SpawnBoss(Capsule capsule, int waveNumber)
    {
        BossData boss = capsule.Boss;
        if (boss == null || !boss.HasModel)
        {
            Debug.LogWarning($"[培養槽の暴走] ウェーブ{waveNumber}:カプセルの BOSS か、そのプレハブが空なので、何も出てきません。", this);
            return;
        }

        Transform point = capsule.Point != null ? capsule.Point : transform;
        // The step-out runs along the ground, so a tilted capsule does not push the boss up or
        // down.
        Vector3 forward = point.forward;
        forward.y = 0f;
        // For a capsule facing (0, 0.6, 0.8), the flattened vector (0, 0, 0.8) becomes (0, 0, 1).
        // A capsule facing almost straight up or down falls below the 0.0001 squared length and
        // uses world forward.
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 position = point.position + forward * data.RampageStepOut;

        // The boss faces the way it stepped out.
        Unit unit = Instantiate(boss.Prefab, position, Quaternion.LookRotation(forward));
        unit.name = $"{boss.Id}_Rampage_wave{waveNumber}";
        // A failed Initialize destroys the instance, so no BossSpawned event is raised for it.
        if (!unit.Initialize(boss, UnitForm.Boss))
        {
            Destroy(unit.gameObject);
            return;
        }

        // The same one-off scaling the training range uses; it multiplies the boss's own stats.
        unit.MakeTrainingTarget(data.RampageBossHpMultiplier, data.RampageBossAttackMultiplier);
        Debug.Log($"[培養槽の暴走] ウェーブ{waveNumber}:{boss.Id} がカプセルから出てきました(HP×{data.RampageBossHpMultiplier:0.##}・攻撃×{data.RampageBossAttackMultiplier:0.##})。", this);
        GameEvents.RaiseBossSpawned(unit);
    }

    private int FindNextCapsule()
    {
        if (capsules == null)
        {
            return -1;
        }

        for (int i = 0; i < capsules.Length; i++)
        {
            // A capsule without a boss is skipped, as there is nothing in it to break out.
            if (capsules[i] != null && capsules[i].Boss != null && (i >= brokenFlags.Length || !brokenFlags[i]))
            {
                return i;
            }
        }
        return -1;
    }

    private void SetWarning(bool on)
    {
        foreach (GameObject beacon in beacons)
        {
            if (beacon != null) beacon.SetActive(on);
        }
        if (warningLabel != null)
        {
            warningLabel.gameObject.SetActive(on);
            // The text is set each time the alarm turns on, so it follows the current language.
            if (on) warningLabel.text = Loc.Get("gimmick.rampage.label");
        }

        // Without a clip there is no siren, but the beacons and label above still switch.
        if (sirenSource == null || sirenClip == null) return;
        if (on) sirenSource.Play();
        else sirenSource.Stop();
    }
}
