// Stand-in for UnityEngine.Camera: a camera's settings as data, Camera.main, and real perspective projection between world, viewport and screen; it draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Projection follows the camera's transform (position and rotation; +Z looks forward) and its projection
    /// matrix: the perspective one made from fieldOfView, aspect and the clip planes, or the one the game set.
    /// Screen points are in pixels of the target texture if there is one, else of the Screen, origin bottom left.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private const string MainCameraTag = "MainCamera";

        // Enabled cameras in the order they were enabled; Camera.main is the first tagged MainCamera.
        private static readonly List<Camera> enabledCameras = new List<Camera>();

        private bool hasCustomProjection;
        private Matrix4x4 customProjection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in enabledCameras)
                {
                    if (camera != null && camera.isActiveAndEnabled && camera.CompareTag(MainCameraTag)) return camera;
                }
                return null;
            }
        }

        /// <summary>Width over height of the target texture, or of the Screen.</summary>
        public float aspect
        {
            get
            {
                GetPixelSize(out float width, out float height);
                return height > 0f ? width / height : 1f;
            }
        }

        /// <summary>The matrix set by the game, or the perspective one made from fieldOfView, aspect and the clip planes.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => hasCustomProjection ? customProjection : ToMatrix(PerspectiveProjection());
            set
            {
                customProjection = value;
                hasCustomProjection = true;
            }
        }

        /// <summary>Goes back to the projection made from fieldOfView and aspect.</summary>
        public void ResetProjectionMatrix()
        {
            hasCustomProjection = false;
        }

        /// <summary>Draws nothing: the stand-in has no renderer.</summary>
        public void Render()
        {
        }

        private void OnEnable()
        {
            if (!enabledCameras.Contains(this)) enabledCameras.Add(this);
        }

        private void OnDisable()
        {
            enabledCameras.Remove(this);
        }

        internal static void ResetForBoot()
        {
            enabledCameras.Clear();
        }

        /// <summary>x, y in 0..1 across the image (origin bottom left); z is the depth in front of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // Projection matrices look down -Z, as in Unity's camera space.
            double[] clip = Multiply(ProjectionArray(), new double[] { view.x, view.y, -view.z, 1.0 });
            double w = clip[3];
            return new Vector3((float)((clip[0] / w + 1.0) * 0.5), (float)((clip[1] / w + 1.0) * 0.5), view.z);
        }

        /// <summary>x, y in pixels (origin bottom left); z is the depth in front of the camera in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            GetPixelSize(out float width, out float height);
            return new Vector3(viewport.x * width, viewport.y * height, viewport.z);
        }

        /// <summary>The ray from the near plane through the viewport point (z is ignored).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            double[] inverse = Invert(ProjectionArray());
            double x = position.x * 2.0 - 1.0;
            double y = position.y * 2.0 - 1.0;
            Vector3 near = Unproject(inverse, x, y, -1.0);
            Vector3 far = Unproject(inverse, x, y, 1.0);
            return new Ray(near, (far - near).normalized);
        }

        /// <summary>The ray from the near plane through the screen point in pixels (z is ignored).</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            GetPixelSize(out float width, out float height);
            return ViewportPointToRay(new Vector3(position.x / width, position.y / height, 0f));
        }

        private void GetPixelSize(out float width, out float height)
        {
            if (targetTexture != null)
            {
                width = targetTexture.width;
                height = targetTexture.height;
            }
            else
            {
                width = Screen.width;
                height = Screen.height;
            }
        }

        // A point in normalized device coordinates back to the world.
        private Vector3 Unproject(double[] inverse, double x, double y, double z)
        {
            double[] eye = Multiply(inverse, new double[] { x, y, z, 1.0 });
            var view = new Vector3((float)(eye[0] / eye[3]), (float)(eye[1] / eye[3]), (float)(-eye[2] / eye[3]));
            return transform.position + transform.rotation * view;
        }

        private double[] ProjectionArray()
        {
            if (!hasCustomProjection) return PerspectiveProjection();
            Matrix4x4 m = customProjection;
            return new double[]
            {
                m.m00, m.m01, m.m02, m.m03,
                m.m10, m.m11, m.m12, m.m13,
                m.m20, m.m21, m.m22, m.m23,
                m.m30, m.m31, m.m32, m.m33,
            };
        }

        // Row-major 4x4 of the OpenGL-style perspective projection Unity's cameras use.
        private double[] PerspectiveProjection()
        {
            double f = 1.0 / Math.Tan(fieldOfView * Math.PI / 360.0);
            double near = nearClipPlane;
            double far = farClipPlane;
            return new double[]
            {
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) / (near - far), 2.0 * far * near / (near - far),
                0, 0, -1, 0,
            };
        }

        private static Matrix4x4 ToMatrix(double[] a)
        {
            var m = new Matrix4x4();
            m.m00 = (float)a[0]; m.m01 = (float)a[1]; m.m02 = (float)a[2]; m.m03 = (float)a[3];
            m.m10 = (float)a[4]; m.m11 = (float)a[5]; m.m12 = (float)a[6]; m.m13 = (float)a[7];
            m.m20 = (float)a[8]; m.m21 = (float)a[9]; m.m22 = (float)a[10]; m.m23 = (float)a[11];
            m.m30 = (float)a[12]; m.m31 = (float)a[13]; m.m32 = (float)a[14]; m.m33 = (float)a[15];
            return m;
        }

        private static double[] Multiply(double[] m, double[] v)
        {
            var result = new double[4];
            for (int row = 0; row < 4; row++)
            {
                result[row] = m[row * 4] * v[0] + m[row * 4 + 1] * v[1] + m[row * 4 + 2] * v[2] + m[row * 4 + 3] * v[3];
            }
            return result;
        }

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives NaNs, as Unity gives garbage.
        private static double[] Invert(double[] source)
        {
            var a = (double[])source.Clone();
            var inv = new double[16];
            for (int i = 0; i < 4; i++) inv[i * 4 + i] = 1.0;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = row;
                }
                if (pivot != col)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                        (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
                    }
                }
                double scale = 1.0 / a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] *= scale;
                    inv[col * 4 + k] *= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col) continue;
                    double factor = a[row * 4 + col];
                    if (factor == 0.0) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        a[row * 4 + k] -= factor * a[col * 4 + k];
                        inv[row * 4 + k] -= factor * inv[col * 4 + k];
                    }
                }
            }
            return inv;
        }
    }
}
