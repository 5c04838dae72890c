/*
 * Shows a speech bubble built from this object's children. The last child is the big bubble that
 * holds the text and a touch prompt, and every earlier child is a small trailing bubble.
 * MakeBubble activates the parent, then fades and shakes each child in with a 0.05 s stagger. It
 * also starts drift loops that run until the parent is deactivated. ChangeText cross-fades the
 * text, and a self-restarting coroutine pulses a touch prompt while touch input is expected.
 * HideBubble fades everything out and finally deactivates the parent, and MakeBubble cancels a
 * hide that is still running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BubbleManager : MonoBehaviour
{
    /// <summary>
    /// Set true by MakeBubble and cleared by BigBubbleDisappear once the parent is hidden; the
    /// touch prompt loop only repeats while it is true.
    /// </summary>
    [HideInInspector]
    public bool AnimFoundDialog = false;

    public AnimationCurve BubbleCurve;
    public AnimationCurve BubbleShake;
    public AnimationCurve BubbleMoving;
    public AudioClip bubbleClip;

    public GameManager gm;
    public Canvas canvas;

    Color originColor;

    /// <summary>
    /// Index of the big bubble child, set in MakeBubble; TouchTextOff, ChangeText and HideBubble
    /// read it, so MakeBubble has to run before them.
    /// </summary>
    int last;
    float timeAnimation;

    bool touchActive;
    /// <summary>
    /// True while a TouchAnimation loop is running, so MakeBubble and ChangeText never start a
    /// second one; the loop's exits and BigBubbleDisappear reset it.
    /// </summary>
    bool touchActiveAnimated;
    /// <summary>
    /// Lets HideBubble act once per shown bubble, so repeated calls do not queue extra fade-outs.
    /// </summary>
    public bool thereIsBubble;
    /// <summary>
    /// While true, the touch prompt waits an extra 0.6 s before its first fade-in; TouchTextOff
    /// sets it back to true.
    /// </summary>
    bool firstTime = true;

    /// <summary>
    /// Zero scale, so each bubble starts collapsed and grows through the shake curve.
    /// </summary>
    Vector2 originScale = Vector2.zero;

    // The fade-outs that HideBubble started, stopped by a new bubble made before they end.
    List<Coroutine> hiding = new List<Coroutine>();

    //handles creation of the dialog bubbles
    public void MakeBubble(string text, bool touch)
    {
        if (gm.winOK) return;
        // Cancelling pending fade-outs keeps an earlier BigBubbleDisappear from deactivating the
        // parent underneath the bubble being built.
        foreach (Coroutine hide in hiding) StopCoroutine(hide);
        hiding.Clear();
        AnimFoundDialog = true;
        touchActive = touch;

        thereIsBubble = true;
        gm.PlaySound(bubbleClip, 0.1f);

        transform.parent.gameObject.SetActive(true);

        // For example, with four children last is 3: small bubbles start at 0, 0.05 and 0.1 s, and
        // the big bubble starts at 0.15 s.
        last = transform.childCount - 1;
        timeAnimation = 0.05f * last + 1.5f;

        for (int a = 0; a < last + 1; a++)
        {
            if (a == last)
            {
                transform.GetChild(a).GetComponentInChildren<Text>().text = text;
                StartCoroutine(BigBubbleAppear(transform.GetChild(a).gameObject, 0.05f * a));
                StartCoroutine(BigBubbleMove(transform.GetChild(a).gameObject, 0.05f * a));
                if (touchActive && !touchActiveAnimated)
                {
                    StartCoroutine(TouchAnimation(transform.GetChild(a).GetChild(1).GetComponent<Text>()));
                    touchActiveAnimated = true;
                }
            }
            else
            {
                StartCoroutine(SmallBubbleAppear(transform.GetChild(a).gameObject, 0.05f * a));
                StartCoroutine(SmallBubbleMove(transform.GetChild(a).gameObject, 0.05f * a));
            }
        }
    }

    IEnumerator TouchAnimation(Text touchText)
    {
        yield return new WaitForSeconds(0.2f);
        if (firstTime) yield return new WaitForSeconds(0.6f);

        // If the prompt was turned off during the wait, the loop ends without showing anything.
        if (!touchActive)
        {
            touchActiveAnimated = false;
            yield break;
        }
        else firstTime = false;

        float t = 0;
        float delay = 0.6f;
        Color tempTextColor = touchText.color;
        tempTextColor.a = 0;
        touchText.color = tempTextColor;
        touchText.text = "TOUCH TO CONTINUE";

        // Alpha rises linearly from 0 to 1 over 0.6 s; the loop also stops early when touchActive
        // goes false, and the check below then hides the text.
        while (t <= delay && touchActive)
        {
            tempTextColor.a = (t * (1 / delay));
            touchText.color = tempTextColor;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        if (!touchActive)
        {
            tempTextColor.a = 0.0f;
            touchText.color = tempTextColor;
            touchActiveAnimated = false;
            yield break;
        }

        // The prompt holds at full opacity for 0.3 s before it fades out.
        yield return new WaitForSeconds(0.3f);

        t = 0;

        if (!touchActive)
        {
            tempTextColor.a = 0.0f;
            touchText.color = tempTextColor;
            touchActiveAnimated = false;
            yield break;
        }

        while (t <= delay && touchActive)
        {
            tempTextColor.a = 1 - ((t * (1 / delay)));
            touchText.color = tempTextColor;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        tempTextColor.a = 0;
        touchText.color = tempTextColor;

        // One cycle is a 0.2 s wait, 0.6 s in, 0.3 s hold and 0.6 s out, about 1.7 s in all; the
        // coroutine starts a fresh copy of itself to repeat while the bubble is up and touch is
        // still expected.
        if (AnimFoundDialog && touchActive) StartCoroutine(TouchAnimation(touchText));
        else
        {
            touchActiveAnimated = false;
        }
    }

    public void TouchTextOff()
    {
        // This only flags the loop to stop, which it notices at its next check, so the text is
        // blanked here at once.
        touchActive = false;
        firstTime = true;
        transform.GetChild(last).GetChild(1).GetComponent<Text>().text = string.Empty;
        Color color = transform.GetChild(last).GetChild(1).GetComponent<Text>().color;
        color.a = 0;
        transform.GetChild(last).GetChild(1).GetComponent<Text>().color = color;
    }

    //handles the small bubbles appearing (every child except the last one)
    IEnumerator SmallBubbleAppear(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait);
        // The scale is set after the stagger wait, so until then the child keeps its current
        // scale, which is zero after a previous hide.
        bubbleChild.GetComponent<RectTransform>().localScale = originScale;

        float t = 0;
        float delay = 1.2f;
        Color tempColor = bubbleChild.GetComponent<Image>().color;
        tempColor.a = 0.0f;
        bubbleChild.GetComponent<Image>().color = tempColor;
        float scale;
        while (t <= delay)
        {
            if (tempColor.a < 1)
            {
                // The step is t*3 per frame, so the fade speeds up as t grows and reaches full
                // opacity before the 1.2 s shake ends; the else branch then pins it at 1.
                tempColor.a += t * 3;
                bubbleChild.GetComponent<Image>().color = tempColor;
            }
            else
            {
                tempColor.a = 1;
                bubbleChild.GetComponent<Image>().color = tempColor;
            }

            // BubbleShake is sampled across 0..1 of the 1.2 s and added to a base of 1, so the
            // curve supplies the overshoot around normal size.
            scale = 1 + BubbleShake.Evaluate(t / delay);
            bubbleChild.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        // The final values are set outright because the loop exits on the first frame past 1.2 s
        // and never samples the curve at exactly 1.
        tempColor.a = 1;
        bubbleChild.GetComponent<Image>().color = tempColor;

        scale = 1;
        bubbleChild.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);

    }

    //handles the big bubble appearing (the last child, which holds the text)
    IEnumerator BigBubbleAppear(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait);

        // The big bubble fades through its CanvasGroup, so the text and prompt inside it fade
        // along with it; alpha steps by t*5 per frame, which is faster than the small bubbles.
        CanvasGroup bigBubble = bubbleChild.GetComponent<CanvasGroup>();
        bigBubble.alpha = 0;
        bubbleChild.GetComponent<RectTransform>().localScale = originScale;

        float t = 0;
        float delay = 1.2f;
        float scale;
        while (t <= delay)
        {
            if (bigBubble.alpha < 1)
            {
                bigBubble.alpha += t * 5;
            }
            else
            {
                bigBubble.alpha = 1;
            }
            scale = 1 + BubbleShake.Evaluate(t / delay);
            bubbleChild.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        bigBubble.alpha = 1;
        scale = 1;
        bubbleChild.GetComponent<RectTransform>().localScale = new Vector2(scale, scale);
    }

    //handles the idle movement effect of the small bubbles
    IEnumerator SmallBubbleMove(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait + 0.01f);

        float curveY = 0, curveX = 0;
        int rand = Random.Range(0, 2);
        int rand2 = Random.Range(0, 2);
        // Each bubble gets its own period of 5 to 8 s, so the bubbles drift out of step with each
        // other.
        float delay = Random.Range(5f, 8f);
        // The Y phase starts at 0 or at a quarter period, and the X phase runs a further 1/8 or
        // 3/8 period ahead, so X and Y follow the same curve offset in time and trace a loop.
        // Example: delay 6, rand 1 and rand2 1 give t 1.5 and t2 3.75.
        float t = rand * (delay * 0.25f);
        float t2 = t + (0.125f) * delay * (1 + (2 * rand2));

        // The drift is measured from the position the child has when this loop starts.
        Vector2 originPosition = bubbleChild.GetComponent<RectTransform>().anchoredPosition;
        Vector2 tempPosition = bubbleChild.GetComponent<RectTransform>().anchoredPosition;

        // The loop ends once BigBubbleDisappear deactivates the parent.
        while (transform.parent.gameObject.activeSelf)
        {
            // Phases wrap back to 0 at the end of the period instead of subtracting it, so the
            // overshoot of that frame is dropped.
            if (t >= delay) t = 0;
            if (t2 >= delay) t2 = 0;

            curveY = BubbleMoving.Evaluate(t / delay);
            // Small bubbles move up to 50 UI units times the curve value.
            tempPosition.y = originPosition.y + (curveY * 50);

            curveX = BubbleMoving.Evaluate(t2 / delay);
            tempPosition.x = originPosition.x + (curveX * 50);

            bubbleChild.GetComponent<RectTransform>().anchoredPosition = tempPosition;

            t += Time.deltaTime;
            t2 += Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }
    }

    //does the same as above, but for the big bubble, with a wider movement
    IEnumerator BigBubbleMove(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait + 0.01f);

        float curveY = 0, curveX = 0;
        int rand = Random.Range(0, 2);
        int rand2 = Random.Range(0, 2);
        float delay = Random.Range(5f, 8f);
        float t = rand * (delay * 0.25f);
        float t2 = t + (0.125f) * delay * (1 + (2 * rand2));

        Vector2 originPosition = bubbleChild.GetComponent<RectTransform>().anchoredPosition;
        Vector2 tempPosition = bubbleChild.GetComponent<RectTransform>().anchoredPosition;

        while (transform.parent.gameObject.activeSelf)
        {
            if (t >= delay) t = 0;
            if (t2 >= delay) t2 = 0;

            curveY = BubbleMoving.Evaluate(t / delay);
            // The big bubble moves twice as far as the small ones: 100 units times the curve
            // value.
            tempPosition.y = originPosition.y + (curveY * 100);

            curveX = BubbleMoving.Evaluate(t2 / delay);
            tempPosition.x = originPosition.x + (curveX * 100);

            bubbleChild.GetComponent<RectTransform>().anchoredPosition = tempPosition;

            t += Time.deltaTime;
            t2 += Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }
    }

    public void ChangeText(string newText, float Wait, bool touch)
    {
        touchActive = touch;
        // Turning touch on through ChangeText starts the prompt loop if none is running; turning
        // it off lets a running loop stop itself.
        if (touchActive && !touchActiveAnimated)
        {
            StartCoroutine(TouchAnimation(transform.GetChild(last).GetChild(1).GetComponent<Text>()));
            touchActiveAnimated = true;
        }
        StartCoroutine(TextDisappear(newText, Wait));
    }

    /// <summary>
    /// After Wait, fades the big bubble's text out over 0.2 s, swaps the string while it is
    /// invisible, then fades it back in over 0.2 s.
    /// </summary>
    IEnumerator TextDisappear(string newText, float Wait)
    {

        yield return new WaitForSeconds(Wait);

        float t = 0;
        float delay = 0.2f;
        Color tempColorText = transform.GetChild(last).GetComponentInChildren<Text>().color;
        // Alpha is forced to 1 first, so the fade-out starts from full opacity even if a previous
        // change was cut short.
        tempColorText.a = 1;
        transform.GetChild(last).GetComponentInChildren<Text>().color = tempColorText;
        while (t <= delay)
        {
            tempColorText.a = 1 - (t * (1 / delay));
            transform.GetChild(last).GetComponentInChildren<Text>().color = tempColorText;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        tempColorText.a = 0;
        transform.GetChild(last).GetComponentInChildren<Text>().color = tempColorText;

        transform.GetChild(last).GetComponentInChildren<Text>().text = newText;

        t = 0;
        while (t <= delay)
        {
            tempColorText.a = (t * (1 / delay));
            transform.GetChild(last).GetComponentInChildren<Text>().color = tempColorText;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        tempColorText.a = 1;
        transform.GetChild(last).GetComponentInChildren<Text>().color = tempColorText;
    }

    //handles the bubble disappearing from the screen
    public void HideBubble(float Wait = 0)
    {
        if (!thereIsBubble) return;

        // The loop stops before last, so it covers only the small bubbles; the big one is handled
        // below.
        for (int a = 0; a < last; a++)
        {
            // The handles are kept so MakeBubble can stop these fade-outs if a new bubble arrives
            // first.
            hiding.Add(StartCoroutine(SmallBubbleDisappear(transform.GetChild(a).gameObject, Wait)));
        }

        hiding.Add(StartCoroutine(BigBubbleDisappear(transform.GetChild(last).gameObject, Wait)));
        // Cleared at once rather than when the fade ends, so a new MakeBubble can replace the
        // fading bubble straight away.
        thereIsBubble = false;
    }

    //opacity, duh
    IEnumerator SmallBubbleDisappear(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait);
        Color tempColor = bubbleChild.GetComponent<Image>().color;

        float t = 0;
        float delay = 0.15f;

        while (t <= delay)
        {
            tempColor.a = 1 - t * (1 / delay);
            bubbleChild.GetComponent<Image>().color = tempColor;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }
        tempColor.a = 0;
        bubbleChild.GetComponent<Image>().color = tempColor;
        // Collapsing the scale to zero lets the matching appear coroutine grow the bubble from
        // nothing next time.
        bubbleChild.GetComponent<RectTransform>().localScale = Vector2.zero;
    }

    //fades out the big bubble through its canvas group, then hides the whole bubble
    IEnumerator BigBubbleDisappear(GameObject bubbleChild, float Wait)
    {
        yield return new WaitForSeconds(Wait);

        CanvasGroup bigBubble = bubbleChild.GetComponent<CanvasGroup>();
        bigBubble.alpha = 1;
        float t = 0;
        // With equal Wait, this 0.3 s fade plus the 0.05 s pause outlasts the 0.15 s small-bubble
        // fades, so the parent is only deactivated after all of them end.
        float delay = 0.3f;

        while (t <= delay)
        {
            bigBubble.alpha = 1 - t * (1 / delay);
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        bigBubble.alpha = 0;
        bubbleChild.GetComponent<RectTransform>().localScale = Vector2.zero;

        yield return new WaitForSeconds(0.05f);

        // Gameobject that houses all the bubbles is setactive(false)
        transform.parent.gameObject.SetActive(false);
        //original bubble has been hidden and can be interacted with again
        AnimFoundDialog = false;
        // Hiding stopped the touch prompt loop too, so a later bubble or ChangeText can start it.
        touchActiveAnimated = false;
    }

    // sets the position of the various bubbles, pretty self explanatory
    public void GetBubblesPosition2()
    {
        // Stacks the first four children upward from a tenth of the canvas height, shifting right
        // as they rise, so at least four children are needed. With a canvas 1000 units high they
        // land at y 100, 140, 180 and 250, with x 0, 10, 40 and 150.
        Vector2 myPosition = Vector2.zero;
        myPosition.y = canvas.GetComponent<RectTransform>().rect.height * 0.1f;
        myPosition.x = 0;
        transform.GetChild(0).GetComponent<RectTransform>().anchoredPosition = myPosition;
        myPosition.y += 40;
        myPosition.x = 10;
        transform.GetChild(1).GetComponent<RectTransform>().anchoredPosition = myPosition;
        myPosition.y += 40;
        myPosition.x = 40;
        transform.GetChild(2).GetComponent<RectTransform>().anchoredPosition = myPosition;
        myPosition.y += 70;
        myPosition.x = 150;
        transform.GetChild(3).GetComponent<RectTransform>().anchoredPosition = myPosition;
    }
    public void GetBubblesPosition1()
    {
        // Puts every child back at its anchor point.
        for (int a = 0; a < transform.childCount; a++)
        {
            transform.GetChild(a).GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        }
    }
}
