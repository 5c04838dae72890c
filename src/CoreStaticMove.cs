using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel animations shared by the map and the board; the callers start them with StartCoroutine.
/// Each one ends exactly on its target, whatever the frame times.
/// </summary>
public static class CoreStaticMove {

	/// <summary>
	/// Fades the Image of target from its current alpha to alpha over seconds; showing activates it
	/// first.
	/// </summary>
	public static IEnumerator ChangeObjectOpacity(GameObject target, bool show, float alpha, float seconds)
	{
		if (show)
		{
			target.SetActive(true);
		}
		Image img = target.GetComponent<Image>();
		Color c = img.color;
		float from = c.a;
		float t = 0;
		while (t < seconds)
		{
			t += Time.deltaTime;
			c.a = Mathf.Lerp(from, alpha, t / seconds);
			img.color = c;
			yield return null;
		}
		c.a = alpha;
		img.color = c;
	}

	/// <summary>
	/// Moves the anchored position from where it is to to, along the curve (0 at the start, 1 at
	/// the end; a bounce curve overshoots).
	/// </summary>
	public static IEnumerator MoveObjectFromAToB(GameObject target, Vector2 to, AnimationCurve curve, float seconds)
	{
		RectTransform rect = target.GetComponent<RectTransform>();
		Vector2 from = rect.anchoredPosition;
		float t = 0;
		while (t < seconds)
		{
			t += Time.deltaTime;
			rect.anchoredPosition = from + (to - from) * curve.Evaluate(t / seconds);
			yield return null;
		}
		rect.anchoredPosition = to;
	}

	public static IEnumerator ChangeObjectScale(GameObject target, float scale, AnimationCurve curve, float seconds)
	{
		RectTransform rect = target.GetComponent<RectTransform>();
		float from = rect.localScale.x;
		float t = 0;
		while (t < seconds)
		{
			t += Time.deltaTime;
			float s = from + (scale - from) * curve.Evaluate(t / seconds);
			rect.localScale = new Vector2(s, s);
			yield return null;
		}
		rect.localScale = new Vector2(scale, scale);
	}
}
