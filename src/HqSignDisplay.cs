/*
 * Drives a floating headquarters sign that bobs on its local Y axis, turns on the horizontal plane
 * to line up with the main camera, and tints the listed renderers. Commander plan changes set or
 * clear an alert flag. While the flag is set, LateUpdate repaints the alert colour every frame
 * with a pulsing brightness. When the flag clears, the normal colour is painted once. Awake must
 * run first, because it creates the shared property block and records the resting position that
 * the bob offsets from.
 */
using UnityEngine;

/// <summary>
/// 本拠地(HQ)の上の青い看板。置いたひとめで「ここが本拠地」だと分かる。
/// 進軍先が本拠地になった時は、色を変えて知らせる。
/// </summary>
public class HqSignDisplay : MonoBehaviour
{
    [Header("色を変える部品(看板の板・矢印)")]
    [SerializeField] private Renderer[] tintRenderers;

    [Header("色(仮置き)")]
    [Tooltip("ふだんの色")]
    [SerializeField] private Color normalColor = new Color(0.15f, 0.5f, 1f);
    [Tooltip("HQ が進軍先になった時の色")]
    [SerializeField] private Color alertColor = new Color(1f, 0.15f, 0.1f);
    [Tooltip("光の強さ(1より大きいと、ブルームでにじむ)")]
    [SerializeField, Min(0f)] private float glowIntensity = 2.5f;
    [Tooltip("狙われている時の点滅の速さ(1秒あたりの回数)")]
    [SerializeField, Min(0f)] private float alertBlinkFrequency = 2f;

    [Header("動き(仮置き)")]
    [Tooltip("上下に動く幅(m)")]
    [SerializeField, Min(0f)] private float bobHeight = 0.15f;
    [Tooltip("上下に動く速さ(1秒あたりの往復の回数)")]
    [SerializeField, Min(0f)] private float bobFrequency = 0.4f;
    [Tooltip("カメラの方を向くか(カメラを回しても、看板が読めるように)")]
    [SerializeField] private bool faceCamera = true;

    /// <summary>
    /// One block is reused for every renderer; GetPropertyBlock refills it from each renderer
    /// before the two colours are overwritten, so other per-renderer properties survive.
    /// </summary>
    private MaterialPropertyBlock block;
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private Vector3 startLocalPosition;
    private Transform cameraTransform;
    private bool isAlert;

    private void Awake()
    {
        block = new MaterialPropertyBlock();
        startLocalPosition = transform.localPosition;
        // Brightness 1 makes the emission the colour times glowIntensity, which is 2.5 with the
        // defaults.
        ApplyColor(normalColor, 1f);
    }

    private void Start()
    {
        // Looked up once; if no main camera exists at Start, the sign never turns.
        Camera cam = Camera.main;
        if (cam != null)
        {
            cameraTransform = cam.transform;
        }
    }

    private void OnEnable()
    {
        GameEvents.OnCommanderPlanChanged += HandlePlanChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnCommanderPlanChanged -= HandlePlanChanged;
    }

    /// <summary>
    /// 進軍先が変わった時に受け取り、本拠地を狙っているかを覚える。
    /// 狙われなくなった時は、ふだんの色に戻す。
    /// </summary>
    private void HandlePlanChanged(CommanderPlan plan)
    {
        // A null plan and an empty plan both count as not aimed at headquarters.
        isAlert = plan != null && !plan.IsEmpty && plan.TargetsHeadquarters;

        if (!isAlert)
        {
            // The normal colour is painted only on this transition, while the alert colour needs
            // repainting every frame because it pulses.
            ApplyColor(normalColor, 1f);
        }
    }

    private void LateUpdate()
    {
        // ふわふわ上下に動く(仮置きの見た目)
        float bob = Mathf.Sin(Time.time * bobFrequency * Mathf.PI * 2f) * bobHeight;
        // The offset is taken from the recorded start rather than added each frame, so the sign
        // cannot drift.
        transform.localPosition = startLocalPosition + new Vector3(0f, bob, 0f);

        // カメラの方を向く
        if (faceCamera && cameraTransform != null)
        {
            Vector3 toCamera = transform.position - cameraTransform.position;
            // Flattening Y keeps the sign upright, and forward ends up pointing along the camera's
            // horizontal line of sight.
            toCamera.y = 0f;
            // This skips the turn when the sign is almost straight above or below the camera,
            // where the flattened direction is nearly zero.
            if (toCamera.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(toCamera);
            }
        }

        // 狙われた時は、点滅して知らせる(仮置き)
        if (isAlert)
        {
            // Pulse runs from 0 to 1; at 2 per second one cycle takes 0.5 s. A pulse of 0.5 gives
            // brightness 0.675, so emission is alertColor × 2.5 × 0.675 ≈ 1.69.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * alertBlinkFrequency * Mathf.PI * 2f);
            ApplyColor(alertColor, Mathf.Lerp(0.35f, 1f, pulse));
        }
    }

    private void ApplyColor(Color color, float brightness)
    {
        // A missing array and null entries are both skipped.
        if (tintRenderers == null) { return; }
        for (int i = 0; i < tintRenderers.Length; i++)
        {
            Renderer rend = tintRenderers[i];
            if (rend == null) { continue; }
            rend.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            block.SetColor(EmissionColorId, color * (glowIntensity * brightness));
            rend.SetPropertyBlock(block);
        }
    }
}
