/*
 * Shows or hides a marker object for one base, or for the headquarters, each time the commander
 * plan event fires, and tints it by the role the plan gives. Awake finds the owning DefenseBase
 * (base mode only), takes the renderer's material and hides the marker. While the component is
 * enabled, HandlePlanChanged decides visibility and color from the plan's flags and lists.
 * OnDestroy frees the material taken in Awake.
 */
using UnityEngine;

/// <summary>
/// 拠点(DefenseBase の子)について、司令官がその拠点を狙う時だけ出す目印の球。
/// 前線を狙う時は赤、抑えの時は黄色。HQ用は isHeadquarters をONにし、司令官が HQ を狙う時に出す。
/// Responsibility: 司令官の計画(HQ/前線/抑え)を受けて、目印の球を出し分ける表示だけ。
/// </summary>
public class TargetIndicator : MonoBehaviour
{
    /// <summary>
    /// Property IDs are looked up once and shared by every indicator; SetColor tries _BaseColor
    /// first and falls back to _Color.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    [Header("HQ用か(基地に付ける時はOFF)")]
    [SerializeField] private bool isHeadquarters;
    [Header("印の球")]
    [SerializeField] private GameObject marker;
    [SerializeField] private Renderer markerRenderer;
    [Header("色")]
    [SerializeField] private Color primaryColor = Color.red;
    [SerializeField] private Color suppressColor = Color.yellow;

    private DefenseBase ownerBase;
    private Material markerMaterial;

    private void Awake()
    {
        if (!isHeadquarters)
        {
            ownerBase = GetComponentInParent<DefenseBase>();
            if (ownerBase == null)
            {
                Debug.LogWarning($"{name}: DefenseBase が見つかりません(HQ用なら isHeadquarters をONに)。", this);
            }
        }

        if (markerRenderer != null)
        {
            // 印ごとに色を変えるので、マテリアルは複製して持つ
            markerMaterial = markerRenderer.material;
        }

        // The marker stays hidden until a plan event names this base or the HQ as a target.
        SetVisible(false);
    }

    private void OnEnable()
    {
        GameEvents.OnCommanderPlanChanged += HandlePlanChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnCommanderPlanChanged -= HandlePlanChanged;
    }

    private void OnDestroy()
    {
        if (markerMaterial != null)
        {
            Destroy(markerMaterial);
        }
    }

    private void HandlePlanChanged(CommanderPlan plan)
    {
        // A null or empty plan hides the marker in both HQ and base mode.
        if (plan == null || plan.IsEmpty)
        {
            SetVisible(false);
            return;
        }

        if (isHeadquarters)
        {
            if (plan.TargetsHeadquarters)
            {
                Show(primaryColor);
                return;
            }

            SetVisible(false);
            return;
        }

        // Without an owning base nothing can be matched, so visibility is left as it was (hidden
        // since Awake).
        if (ownerBase == null)
        {
            return;
        }

        // Advance is checked before suppress, so a base listed in both shows the primary color.
        if (IsAdvanceTarget(plan))
        {
            Show(primaryColor);
            return;
        }

        if (IsSuppressTarget(plan))
        {
            Show(suppressColor);
            return;
        }

        SetVisible(false);
    }

    private bool IsAdvanceTarget(CommanderPlan plan)
    {
        // Matching is by reference against the owning base, with a linear scan over the list.
        for (int i = 0; i < plan.AdvanceBases.Count; i++)
        {
            if (plan.AdvanceBases[i] == ownerBase)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsSuppressTarget(CommanderPlan plan)
    {
        for (int i = 0; i < plan.SuppressBases.Count; i++)
        {
            if (plan.SuppressBases[i] == ownerBase)
            {
                return true;
            }
        }

        return false;
    }

    private void Show(Color color)
    {
        SetColor(color);
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (marker != null)
        {
            marker.SetActive(visible);
        }
    }

    private void SetColor(Color color)
    {
        // If the renderer was unset, there is no material and only visibility changes.
        if (markerMaterial == null)
        {
            return;
        }

        if (markerMaterial.HasProperty(BaseColorId))
        {
            markerMaterial.SetColor(BaseColorId, color);
            return;
        }

        // If the material has neither property, the color is left unchanged.
        if (markerMaterial.HasProperty(ColorId))
        {
            markerMaterial.SetColor(ColorId, color);
        }
    }
}
