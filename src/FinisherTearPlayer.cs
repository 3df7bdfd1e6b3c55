/*
 * Builds one looping drop emitter per eye under the head bone and turns them on or off from a
 * timeline time. Create checks its inputs, finds the humanoid head and eye bones, and builds both
 * emitters through CreateEye, returning null whenever something needed is missing. The caller then
 * passes the current time to Apply each frame. Apply keeps emission off before startTime and on
 * from it, and on a backwards jump clears existing drops first, using isEmitting and lastTime
 * carried between calls.
 */
using UnityEngine;

/// <summary>
/// 目の骨に付ける「涙の出る場所」と、決めた時刻から出し始めるタイマー。
/// 時刻より前は、一粒も出さない。
/// 見た目と量はフィニッシャー用涙設定(FinisherTearSettings)で調整する。
/// </summary>
public class FinisherTearPlayer
{
	/// <summary>目ごとの、しずくを出す装置</summary>
	private readonly ParticleSystem[] systems;

	/// <summary>しずくを出し始める時刻(秒。0 なら、最初から出す)</summary>
	private readonly float startTime;

	/// <summary>今、しずくを出しているか</summary>
	private bool isEmitting;

	/// <summary>前のフレームでの時刻(戻りを見つける用)</summary>
	private float lastTime = float.NegativeInfinity;

	/// <summary>
	/// Only Create calls this, so systems always holds two entries, left eye first.
	/// </summary>
	private FinisherTearPlayer(ParticleSystem[] systems, float startTime)
	{
		this.systems = systems;
		this.startTime = startTime;
	}

	/// <summary>
	/// 目の骨に、しずくを出す装置を付ける
	/// </summary>
	/// <param name="model">キャラクターのモデル</param>
	/// <param name="animator">その Animator(目の骨を取るのに使う)</param>
	/// <param name="settings">見た目と量の設定。無ければ、付けない</param>
	/// <param name="startTime">出し始める時刻(秒)</param>
	/// <param name="logLabel">ログに書く名前</param>
	/// <returns>涙の出る場所。付けられない時は null(その旨をコンソールに書く)</returns>
	public static FinisherTearPlayer Create(GameObject model, Animator animator, FinisherTearSettings settings, float startTime, string logLabel)
	{
		if (model == null || animator == null || settings == null) { return null; }

		// A non-humanoid rig is treated as having no head, so it gets no tears.
		Transform head = animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
		if (head == null)
		{
			Debug.Log($"[フィニッシャー] {logLabel}:モデルに頭の骨が無いので、涙は出しません。", model);
			return null;
		}
		if (settings.Material == null)
		{
			// The settings asset is passed as the log context so that selecting the message points
			// at it.
			Debug.LogWarning($"[フィニッシャー] {logLabel}:涙の設定({settings.name})にマテリアルが無いので、涙は出しません。", settings);
			return null;
		}

		Transform root = model.transform;
		// Eye bones may be null; CreateEye then places the eye from the head bone and the fallback
		// offset.
		Transform leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
		Transform rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
		// The side values 1 and -1 mirror the fallback's x, so only the left-eye offset needs to
		// be set.
		return new FinisherTearPlayer(new ParticleSystem[]
		{
			CreateEye(head, root, leftEye, 1f, settings, "TearLeft"),
			CreateEye(head, root, rightEye, -1f, settings, "TearRight"),
		}, startTime);
	}

	/// <summary>
	/// 目ごとの、しずく装置を 1 つ作る
	/// </summary>
	/// <param name="head">頭の骨</param>
	/// <param name="root">向きの基準にするオブジェクト</param>
	/// <param name="eye">目の骨</param>
	/// <param name="side">左目:1 右目:-1</param>
	/// <param name="settings">設定</param>
	/// <param name="name">オブジェクト名</param>
	private static ParticleSystem CreateEye(Transform head, Transform root, Transform eye, float side, FinisherTearSettings settings, string name)
	{
		Vector3 eyePosition;
		if (eye != null) { eyePosition = eye.position; }
		else
		{
			Vector3 fallback = settings.EyeFromHeadFallback;
			// With the default fallback (0.03, 0.06, 0.08), the right eye uses (-0.03, 0.06,
			// 0.08).
			fallback.x *= side;
			// TransformVector applies the model root's rotation and scale, so the offset follows
			// the model's facing and size.
			eyePosition = head.position + root.TransformVector(fallback);
		}
		// Down and forward come from the model root, not the head, so head tilt at creation does
		// not skew the offsets.
		Vector3 down = -root.up;
		Vector3 forward = root.forward;
		// With the default offsets of 0.015, the drop point sits 1.5 cm below and 1.5 cm in front
		// of the eye.
		Vector3 position = eyePosition + down * settings.DownOffset + forward * settings.ForwardOffset;
		GameObject holder = new GameObject(name);
		// The holder's forward axis points down, which is the direction drops start moving while
		// the shape module is off.
		holder.transform.SetPositionAndRotation(position, Quaternion.LookRotation(down, forward));
		holder.transform.SetParent(head, true); // 顔の動きに付いていくように、頭の骨へ入れる
		ParticleSystem system = holder.AddComponent<ParticleSystem>();
		// The new component may already have started, so clearing here keeps any drop from
		// appearing before Apply reaches startTime.
		system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		ParticleSystem.MainModule main = system.main;
		main.playOnAwake = false;
		// A looping one-second cycle keeps emitting at the set rate until SetEmitting stops it.
		main.loop = true;
		main.duration = 1f;
		// Drops simulate in world space, so ones already emitted fall freely instead of riding
		// along with the head.
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.startLifetime = settings.Lifetime;
		main.startSpeed = settings.StartSpeed;
		main.startSize = settings.Size;
		main.startColor = settings.Color;
		main.gravityModifier = settings.Gravity;
		// Default settings keep about 2 drops alive per eye (1.5 per second times 1.2 seconds), so
		// only much larger values reach this cap.
		main.maxParticles = 50;
		ParticleSystem.EmissionModule emission = system.emission;
		emission.enabled = true;
		emission.rateOverTime = settings.DropsPerSecond;
		ParticleSystem.ShapeModule shape = system.shape;
		shape.enabled = false; // 形を付けない:しずくは、目の位置から、まっすぐ下へ出す
		Gradient fade = new Gradient(); // 最後に消す:さっと消えると目立つので、ゆっくり消える
		fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
			new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
		ParticleSystem.ColorOverLifetimeModule fading = system.colorOverLifetime;
		fading.enabled = true;
		fading.color = new ParticleSystem.MinMaxGradient(fade);
		ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
		renderer.sharedMaterial = settings.Material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // 影は落とさない
		renderer.receiveShadows = false;
		renderer.renderMode = ParticleSystemRenderMode.Stretch; // 落ちる向きに伸ばして、筋に見えるようにする
		renderer.lengthScale = settings.Stretch;
		// With velocity scale 0, streak length depends only on Stretch and not on how fast a drop
		// is moving.
		renderer.velocityScale = 0f;
		return system;
	}

	/// <summary>
	/// 指定の時刻の見た目にする(タイムラインから使う)。時刻より前は、出さない。
	/// 時刻が戻った時は、出ているしずくを消してから出し直す。
	/// </summary>
	/// <param name="time">時刻(秒。モデルを乗せたタイムラインの時刻)</param>
	public void Apply(float time)
	{
		// 戻る向きへ再生されたら、いったん止めて、出ているしずくを消す
		if (time < lastTime) { SetEmitting(false); }
		// lastTime starts at negative infinity, so the first call never counts as going backwards.
		lastTime = time;
		bool emit = time >= startTime;
		// Play and Stop are sent only when the state changes; after a rewind has cleared
		// everything, this restarts emission if time is still at or past startTime.
		if (emit != isEmitting) { SetEmitting(emit); }
	}

	/// <summary>装置に、出す/止めるを伝える(装置が無い目は飛ばす)</summary>
	private void SetEmitting(bool emit)
	{
		isEmitting = emit;
		for (int i = 0; i < systems.Length; i++)
		{
			// A holder destroyed with its model compares equal to null in Unity, so it is skipped.
			if (systems[i] == null) { continue; }
			if (emit) { systems[i].Play(true); }
			else { systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
		}
	}
}
