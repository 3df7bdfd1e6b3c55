/*
 * Orbit camera driven in LateUpdate from mouse and keyboard through the Input System. It keeps
 * three poses: the start pose set by Begin and restored by ResetView or F, the target pose that
 * input changes, and the shown pose that eases toward the target in ApplyPose before it is written
 * to the transform. Begin should run first so that the start and target poses are set and the
 * camera is placed at once. ShiftPivot moves all three pivots together, and SetLimit clamps only
 * the final camera position, leaving the target untouched.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

/// <summary>
/// フィニッシャー観察用のカメラ操作(慣性つきの軌道カメラ)。
/// 右ボタンで回転、ホイールで前後、Shift + 右ボタンまたは中ボタンで注目点を動かす、
/// F で最初の位置へ戻す。顔のアップまで寄れるように、近づける距離を小さくしてある。
/// </summary>
public class FinisherViewCamera : MonoBehaviour
{
	[Header("動かし方")]
	[Tooltip("回る速さ(マウス 1 ピクセルあたりの度)")]
	[SerializeField, Min(0f)] private float rotateSpeed = 0.2f;
	[Tooltip("ホイール 1 目盛りで、距離が変わる割合(0.15 = 15%)。近いほど細かく動く")]
	[SerializeField, Range(0.01f, 0.5f)] private float zoomStep = 0.15f;
	[Tooltip("注目点を動かす速さ(マウス 1 ピクセルあたり、距離に対する割合)")]
	[SerializeField, Min(0f)] private float panSpeed = 0.0012f;

	[Header("なめらかさ")]
	[Tooltip("カメラが目標に追いつく速さ。大きいほどキビキビ、小さいほどふんわり動く")]
	[SerializeField, Min(1f)] private float smoothSpeed = 10f;
	[Tooltip("ホイールで寄った時、これより近くなるカメラの近クリップ面(m)。顔にぐっと寄っても欠けないようにする")]
	[SerializeField, Min(0.001f)] private float closeNearClip = 0.01f;

	[Header("制限")]
	[Tooltip("一番近づける距離(m)。小さいほど、顔のアップまで寄れる")]
	[SerializeField, Min(0.02f)] private float minDistance = 0.03f;
	[SerializeField, Min(0.1f)] private float maxDistance = 12f;

	[Tooltip("見下ろし角度の下限(度)。マイナスにすると、下から見上げられる")]
	[SerializeField, Range(-80f, 0f)] private float minPitch = -35f;
	[SerializeField, Range(60f, 89f)] private float maxPitch = 85f;
	[Tooltip("注目点が、最初の位置から離れてよい範囲(m)。迷子にならないための制限")]
	[SerializeField, Min(0.5f)] private float pivotRange = 6f;
	[Tooltip("注目点の高さの下限(m)。地面より下へ潜らないようにする")]
	[SerializeField] private float minPivotHeight = 0.05f;

	/// <summary>最初の注目点(F で戻るのはこの位置)</summary>
	private Vector3 startPivot;
	/// <summary>最初の距離</summary>
	private float startDistance;
	/// <summary>最初の向き(度)</summary>
	private float startYaw;
	private float startPitch;

	/// <summary>目標:注目点</summary>
	private Vector3 pivot;
	/// <summary>目標:距離</summary>
	private float distance;
	/// <summary>目標:向き(度)</summary>
	private float yaw;
	private float pitch;

	/// <summary>実際に置かれている姿勢(目標へ、なめらかに追いかける)</summary>
	private Vector3 shownPivot;
	private float shownDistance;
	private float shownYaw;
	private float shownPitch;

	/// <summary>近クリップ面の、いつもの値(外れる時に、もとへ戻す)</summary>
	private Camera cam;
	private float savedNearClip;

	/// <summary>カメラ位置の制限(円柱の半径と床)</summary>
	private bool hasLimit;
	private Vector3 limitCenter;
	private float limitRadius;
	private float limitFloorY;

	/// <summary>右ドラッグで回している</summary>
	private bool isRotating;
	/// <summary>注目点を動かしている(Shift + 右ボタン、または中ボタン)</summary>
	private bool isPanning;

	public void Begin(Vector3 pivotPoint, Vector3 cameraPosition)
	{
		Vector3 look = cameraPosition - pivotPoint; // 注目点からカメラへの向き
		startPivot = pivotPoint;
		startDistance = Mathf.Clamp(look.magnitude, minDistance, maxDistance);
		// Negating look gives the direction the camera looks in, from the camera toward the pivot.
		Vector3 toCamera = -look.normalized;
		// Looking along +z gives yaw 0 and looking along +x gives yaw 90.
		startYaw = Mathf.Atan2(toCamera.x, toCamera.z) * Mathf.Rad2Deg;
		// The sign is flipped because a downward look needs positive pitch: a camera 1 m above and
		// 1 m behind the pivot gives y = -0.707, so pitch is 45.
		startPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(toCamera.y, -1f, 1f)) * Mathf.Rad2Deg, minPitch, maxPitch);
		ResetView();
		SnapShown(); // 最初は、追いかけずにそのまま置く
	}

	/// <summary>
	/// 注目点を横に動かす。向きと距離はそのままで、注目点と最初の位置を一緒に動かす。
	/// </summary>
	/// <param name="delta">動かす量(横だけ使う。メートル)</param>
	public void ShiftPivot(Vector3 delta)
	{
		// Height is dropped so that only horizontal motion is applied.
		delta.y = 0f;
		pivot += delta;
		// Moving the start pivot too keeps F and the pan range centred on the new spot.
		startPivot += delta;
		shownPivot += delta; // なめらかな移動だと、しばらく流れて見えるので、そのまま置く
	}

	/// <summary>
	/// カメラ位置を、中心からの水平距離 radius 以内・床 floorY 以上へ押し込む。
	/// 見る向きは変えない
	/// </summary>
	/// <param name="center">制限の中心</param>
	/// <param name="radius">円柱としての半径(m)</param>
	/// <param name="floorY">床(m)</param>
	public void SetLimit(Vector3 center, float radius, float floorY)
	{
		// Takes effect on the next ApplyPose.
		hasLimit = true;
		limitCenter = center;
		limitRadius = radius;
		limitFloorY = floorY;
	}

	/// <summary>
	/// 押し込み(SetLimit)を解除する
	/// </summary>
	public void ClearLimit()
	{ hasLimit = false; }

	/// <summary>
	/// F と同じ。最初の位置へ戻す
	/// </summary>
	public void ResetView()
	{
		// Only the target pose is reset, so the shown pose eases back instead of jumping.
		pivot = startPivot;
		distance = startDistance;
		yaw = startYaw;
		pitch = startPitch;
	}

	private void OnEnable()
	{
		cam = GetComponent<Camera>();
		// 顔や手のアップまで寄れるように、近クリップ面を、このカメラだけ近くする(外れたら戻す)
		if (cam != null)
		{
			savedNearClip = cam.nearClipPlane;
			// Min keeps a camera that was already closer at its own value.
			cam.nearClipPlane = Mathf.Min(savedNearClip, closeNearClip);
		}
	}

	private void OnDisable()
	{
		if (cam != null) { cam.nearClipPlane = savedNearClip; }
		// Clears drag modes so that re-enabling does not resume an old drag.
		isRotating = false;
		isPanning = false;
	}

	/// <summary>カメラの動きは全部 LateUpdate でやる</summary>
	private void LateUpdate()
	{
		Mouse mouse = Mouse.current;
		// Without a mouse the frame is skipped entirely, including easing and the F key.
		if (mouse == null) { return; }
		Keyboard keyboard = Keyboard.current;

		UpdateDragState(mouse, keyboard);
		Vector2 delta = mouse.delta.ReadValue();
		if (isRotating)
		{
			yaw += delta.x * rotateSpeed;
			// Moving the mouse up lowers pitch, which tilts the view up.
			pitch = Mathf.Clamp(pitch - delta.y * rotateSpeed, minPitch, maxPitch);
		}
		else if (isPanning)
		{
			Pan(delta);
		}
		ZoomByWheel(mouse);
		if (keyboard != null && keyboard.fKey.wasPressedThisFrame) { ResetView(); } // F = 最初の位置へ戻す

		ApplyPose();
	}

	/// <summary>目標と見た目を合わせる(動かし始める前の準備)</summary>
	private void SnapShown()
	{
		shownPivot = pivot;
		shownDistance = distance;
		shownYaw = yaw;
		shownPitch = pitch;
		ApplyPose();
	}

	/// <summary>
	/// 目標へ、なめらかに追いかけて、カメラに置く
	/// </summary>
	private void ApplyPose()
	{
		// フレームの速さに左右されない追いかけ方
		float factor = 1f - Mathf.Exp(-smoothSpeed * Time.unscaledDeltaTime);
		// At smoothSpeed 10 and 1/60 s, factor is about 0.154; unscaled time keeps easing going
		// even when the time scale is 0.
		shownPivot = Vector3.Lerp(shownPivot, pivot, factor);
		shownYaw = Mathf.Lerp(shownYaw, yaw, factor);
		shownPitch = Mathf.Lerp(shownPitch, pitch, factor);
		// 距離は、対数で近づける(近い時ほど細かく動く)
		shownDistance = Mathf.Exp(Mathf.Lerp(Mathf.Log(shownDistance), Mathf.Log(distance), factor));

		Quaternion rotation = Quaternion.Euler(shownPitch, shownYaw, 0f);
		// The camera sits distance units behind the pivot along its view direction.
		Vector3 cameraPosition = shownPivot - rotation * Vector3.forward * shownDistance;
		if (hasLimit)
		{
			// Only the position is clamped and the rotation is kept, so a clamped camera may no
			// longer centre the pivot.
			cameraPosition.y = Mathf.Max(cameraPosition.y, limitFloorY); // 床(地下に潜らない)
			Vector3 outward = cameraPosition - limitCenter;
			outward.y = 0f;
			if (outward.magnitude > limitRadius) // 円柱の横の外へ出ていたら、円柱の縁へ戻す
			{
				outward = outward.normalized * limitRadius;
				// With radius 3, a camera 5 m out horizontally is pulled to 3 m along the same
				// direction, keeping its height.
				cameraPosition = new Vector3(limitCenter.x + outward.x, cameraPosition.y, limitCenter.z + outward.z);
			}
		}
		transform.SetPositionAndRotation(cameraPosition, rotation);
	}

	/// <summary>
	/// ボタンの押し方を見て、回しているか・動かしているかを決める
	/// </summary>
	private void UpdateDragState(Mouse mouse, Keyboard keyboard)
	{
		bool shiftHeld = keyboard != null && keyboard.shiftKey.isPressed;

		// 押し始めた瞬間に決める(UIの上では動かさない)
		if (mouse.rightButton.wasPressedThisFrame && !IsPointerOverUi())
		{
			// Shift at the moment of pressing picks between rotating and panning.
			isRotating = !shiftHeld;
			isPanning = shiftHeld;
		}
		else if (mouse.middleButton.wasPressedThisFrame && !IsPointerOverUi())
		{
			// Rotation is not cleared here; LateUpdate checks rotating first, so rotating takes
			// priority if both are set.
			isPanning = true;
		}

		if (!mouse.rightButton.isPressed)
		{
			isRotating = false;
			// A middle-button pan continues while the middle button stays held.
			if (!mouse.middleButton.isPressed) { isPanning = false; }
		}
		else if (isPanning && !mouse.middleButton.isPressed && !shiftHeld && !isRotating)
		{
			// Shift + 右ボタンで動かしている途中で Shift を放したら、回す方に移る
			isPanning = false;
			isRotating = true;
		}
	}

	/// <summary>
	/// 注目点を動かす。1 ピクセルあたりに動く量は、距離に比例させる
	/// </summary>
	private void Pan(Vector2 delta)
	{
		// At distance 2, a 100 pixel drag moves the pivot 0.0012 × 2 × 100 = 0.24 m.
		float scale = panSpeed * distance;
		// Uses the camera's current shown axes and subtracts, so the scene follows the drag.
		pivot -= transform.right * (delta.x * scale) + transform.up * (delta.y * scale);
		pivot.y = Mathf.Max(pivot.y, minPivotHeight);

		// 見失わない範囲に収める(最初の位置の近く)
		Vector3 offset = pivot - startPivot;
		if (offset.magnitude > pivotRange)
		{
			// Pulls the pivot back onto a sphere of radius pivotRange around the start pivot.
			pivot = startPivot + offset.normalized * pivotRange;
		}
	}

	/// <summary>
	/// ホイールの前後で、距離を割合で変える
	/// </summary>
	private void ZoomByWheel(Mouse mouse)
	{
		float raw = mouse.scroll.ReadValue().y;
		// A raw value of 240 counts as 2 notches; values under 10 are used as notches directly.
		float notches = Mathf.Abs(raw) >= 10f ? raw / 120f : raw; // 機種によって、120 刻みだったり 1 刻みだったりする
		if (Mathf.Approximately(notches, 0f)) { return; }
		// A backward notch divides instead: 2 m becomes about 2.35 m at the default step.
		distance = Mathf.Clamp(distance * Mathf.Pow(1f - zoomStep, notches), minDistance, maxDistance);
	}

	/// <summary>UI(メニューやボタン)の上にポインターがあるかどうか</summary>
	private static bool IsPointerOverUi()
	{
		// Checks the mouse pointer only.
		return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
	}
}
