/*
 * Turns its object about the z axis on unscaled time, so it keeps turning when time scale is zero.
 */
using UnityEngine;

namespace WeTank
{
    public sealed class Spinner : MonoBehaviour
    {
        public float DegreesPerSecond = -300f;

        private void Update()
        {
            transform.Rotate(0f, 0f, DegreesPerSecond * Time.unscaledDeltaTime);
        }
    }
}
