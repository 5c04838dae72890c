using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

//This class is used to play the bonus wheel "Bounce" and "Spin" animation
public class SpinShineWheel : MonoBehaviour {
    public Color[] colors;
    //Reference
    public RectTransform rectShine;
    //Imgae Reference
    Image imgShine;
    //Timer variables
    float t;
    int i;
    float t2;
    RectTransform rect;
    //Value variables
    public AnimationCurve jump, squeeze;
    //You can desactivate the effectery now
    public bool isActive = true;
    public bool canBounce = true;
    
    void Start () {
        //Reference
        rect = GetComponent<RectTransform>();
        imgShine = rectShine.GetComponent<Image>();
        //Lighten the colors
        for (int i = colors.Length; i-- > 0;) {
            // Averaging with white lightens each color by half, e.g. pure red becomes (1, 0.5,
            // 0.5).
            colors[i] = (colors[i] + Color.white) / 2;
            // This changes the shared array in place, so it only runs once per component start.
            colors[i].a = 0.75f;
        }
        //Start the both coroutines
        StartCoroutine(Bounce());
        StartCoroutine(Spin());
    }

    //"Spin" the shine in 10 steps while active (and then disappear)
    IEnumerator Spin() {
        while (isActive) {
            t += Time.deltaTime;
            //Every 0.2s
            if (t > 0.2f) {
                t = 0;
                i++;
                //if i >= 10, then we do it again until we stop (desactivate the class)
                if (i > 9) {
                    i = 0;
                }
                rectShine.localEulerAngles = new Vector3(0, 0, -i * 36);
                imgShine.color = colors[i];
            }
            yield return null;
        }
        // The shine hides only once isActive goes false; canBounce has no effect on spinning.
        rectShine.gameObject.SetActive(false);
    }
    //"Bounce" the shine with different speed and stops
    IEnumerator Bounce() {
        float sy = 1;
        float height = rect.sizeDelta.y;
        while (isActive && canBounce) {
            t2 += Time.deltaTime;
            //1 second for the "jump" and 1s for the "squeeze
            if (t2 > 1) {
                if (t2 > 2){
                    t2 = 0;
                }
                yield return null;
                continue;
            }
            //Get the current y value of the squeeze
            sy = squeeze.Evaluate(t2);
            //Set position according to the current jump y value
            //This is moche magic than just fonction, I'm aware of that
            //Basically it makes sure that the star/leaf is on the ground when crushed
            rect.anchoredPosition = new Vector2(0, jump.Evaluate(t2) * 40 - (1 - sy) * height);
            //Set the righ y scale according to the current squeeze y
            rect.localScale = new Vector2(1, sy);
            yield return null;
        }
        //Reset values
        rect.anchoredPosition = Vector2.zero;
        // Reset happens when either flag goes false, so the wheel never stays squashed or lifted.
        rect.localScale = Vector2.one;
    }
}
