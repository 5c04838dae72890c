using UnityEngine;

//This class is used to create the running light effect in the star/leaf bonus effect
public class ShinyStar : MonoBehaviour {
    //Reference
    public RectTransform shine;
    float t;
    float y;
    float d;
    float top = 130f;
    float speed = 400f;
    float step = 4f;
    //The star/leaf will not play this effect for "delay" (d) seconds
    public float delay = 1f;
	
	void Start () {
        //The "running effect" is vertical so we initialize its value with the top of the star/leaf
        y = top;
	}
	
	void Update () {
        // Waits the delay only once; after that the sweep repeats every step seconds.
        if (d < delay) {
            d += Time.deltaTime;
            return;
        }
        t += Time.deltaTime;
        // Shine moves from top to -top, 260 units at 400 per second, about 0.65 seconds, then
        // stays until the 4-second cycle restarts.
        if (y > -top) {
            y -= Time.deltaTime * speed;
            shine.anchoredPosition = new Vector2(0, y);
        }
        if (t > step) {
            y = top;
            t = 0;
        }
    }
}
