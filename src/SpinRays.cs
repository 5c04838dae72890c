/*
 * Rotates this UI element around its Z axis at 10 degrees per second. Spin must run as a coroutine
 * and keeps turning until isSpinning is set false.
 */
using System.Collections;
using UnityEngine;

public class SpinRays : MonoBehaviour
{
    RectTransform rect;

    [HideInInspector]
    public bool isSpinning;

    private void Awake()
    {
        rect = GetComponent<RectTransform>();
    }

    public IEnumerator Spin()
    {
        isSpinning = true;
        float angle = 0;

        while (isSpinning)
        {
            angle += Time.deltaTime * 10;
            rect.localRotation = Quaternion.Euler(0, 0, angle);
            yield return null;
        }
    }
}
