/*
 * Asset holding the look, amount and placement of the finisher tears, which FinisherTearPlayer
 * reads once while it builds each emitter. The numbers and colour are copied into the particle
 * modules then, so later edits reach only emitters built afterwards. The Min attributes keep the
 * inspector from setting values below their floors.
 */
using UnityEngine;

/// <summary>
/// 目から出る涙(FinisherTearPlayer で作る)の、見た目と量の設定。
/// </summary>
[CreateAssetMenu(fileName = "FinisherTear", menuName = "Defense/Finisher/Tear Settings")]
public class FinisherTearSettings : ScriptableObject
{
	[Header("見た目")]
	[Tooltip("しずくを描くマテリアル(Particles/Unlit の半透明)")]
	[SerializeField] private Material material;
	/// <summary>しずくを描くマテリアル</summary>
	public Material Material => material;
	[Tooltip("しずくの色(白に近い水色を、少し透かす)")]
	[SerializeField] private Color color = new Color(0.85f, 0.93f, 1f, 0.75f);
	/// <summary>しずくの色</summary>
	public Color Color => color;
	[Tooltip("しずくの大きさ(メートル)")]
	[SerializeField, Min(0.001f)] private float size = 0.006f;
	/// <summary>しずくの大きさ</summary>
	public float Size => size;
	[Tooltip("しずくを、落ちる向きにどのくらい細長く伸ばすか(大きいほど涙の筋に見える)")]
	[SerializeField, Min(0f)] private float stretch = 2f;
	/// <summary>しずくの伸ばし方</summary>
	public float Stretch => stretch;

	[Header("量と動き")]
	[Tooltip("片目あたり、1秒に出るしずくの数")]
	[SerializeField, Min(0f)] private float dropsPerSecond = 1.5f;
	/// <summary>出る量</summary>
	public float DropsPerSecond => dropsPerSecond;
	[Tooltip("しずくが出てから消えるまでの時間(秒)")]
	[SerializeField, Min(0.1f)] private float lifetime = 1.2f;
	/// <summary>しずくの寿命</summary>
	public float Lifetime => lifetime;
	[Tooltip("出た時の、下へ向かう速さ(メートル/秒)。小さいほど、頬をゆっくり伝う")]
	[SerializeField, Min(0f)] private float startSpeed = 0.03f;
	/// <summary>下へ向かう速さ</summary>
	public float StartSpeed => startSpeed;
	[Tooltip("重力の効き(1 = ふつうの重力)。小さいほど、ゆっくり落ちる")]
	[SerializeField, Min(0f)] private float gravity = 0.05f;
	/// <summary>重力の効き</summary>
	public float Gravity => gravity;

	[Header("出る場所(目の骨からのずらし。頭の向きで、メートル)")]
	[Tooltip("目の位置から、どのくらい下に出すか(下まぶたのあたりにする)")]
	[SerializeField] private float downOffset = 0.015f;
	/// <summary>下へのずらし(負の値は上へ)</summary>
	public float DownOffset => downOffset;
	[Tooltip("目の位置から、どのくらい顔の前に出すか(顔の中に埋まって見えなくならないように)")]
	[SerializeField] private float forwardOffset = 0.015f;
	/// <summary>前へのずらし</summary>
	public float ForwardOffset => forwardOffset;
	[Tooltip("目の骨が無いモデルの時に使う、頭の骨から目までのずらし(左右は、左目の位置。右目は左右を反対にする)")]
	[SerializeField] private Vector3 eyeFromHeadFallback = new Vector3(0.03f, 0.06f, 0.08f);
	/// <summary>目の骨が無いモデル用の、頭からのずらし</summary>
	public Vector3 EyeFromHeadFallback => eyeFromHeadFallback;
}
