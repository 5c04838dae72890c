/*
 * Spawns UI particles under this object, each moved by its own coroutine: the root is rotated to
 * an angle and its child travels along local x. An int type sets optional slowing, growing or
 * shrinking, falling and fading. A burst either instantiates particles that are destroyed at the
 * end of their life, or restarts a pool made by PrepareBurstEmitter. Pool particles are only
 * hidden, and their previous motions are stopped first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ParticleEmitterCustom : MonoBehaviour {

	public GameObject particlePrefab;

	private int index;
	private float screenHeight;
	private List<GameObject> preparedParticles = new List<GameObject>();
	private List<Coroutine> preparedMotions = new List<Coroutine>();

	private void Awake()
	{
		float aspect = (float)Screen.width / Screen.height;
		// Example: 1080 by 1920 gives an aspect of 0.5625 and a height of about 1422 in an
		// 800-wide frame.
		this.screenHeight = 800f / aspect;
		this.index = this.transform.GetSiblingIndex();
	}

	/// <summary>
	/// Adds to the pool on each call and returns this so that the call can be chained.
	/// </summary>
	public ParticleEmitterCustom PrepareBurstEmitter(int particlePerBurst)
	{
		for (int i = 0; i < particlePerBurst; i++)
		{
			GameObject particle = Instantiate(this.particlePrefab, Vector2.zero, Quaternion.identity, this.transform);
			particle.SetActive(false);
			preparedParticles.Add(particle);
		}
		return this;
	}

	public void ActivatePreparedParticles(int type)
	{
		// Stops the pool's running motions so that a restarted particle is never driven by two
		// coroutines.
		foreach (Coroutine motion in preparedMotions) StopCoroutine(motion);
		preparedMotions.Clear();
		int prepared_count = preparedParticles.Count;
		for (int i = 0; i < prepared_count; i++)
		{
			SpawnParticle(type, true, preparedParticles[i]);
		}
	}

	public void StarsBurstEmitter(int type, int particlePerBurst)
	{
		for (int i = 0; i < particlePerBurst; i++)
		{
			SpawnParticle(type);
		}
	}

	private void SpawnParticle(int type, bool prepared = false, GameObject preparedParticle = null)
	{
		float speed = 0f;
		// The direction in degrees; unknown types keep 90 with speed and scale 0, giving an invisible
		// particle.
		float angle = 90f;
		float scale = 0f;
		Vector2 decalage = Vector2.zero;

		bool isShrinking = false;
		bool isGrowing = false;
		bool isSlowingDown = false;
		float lifetime = 0.8f;
		bool gravity = false;
		bool vanish = false;

		// Types 0 and 1 spread, grow and fade; type 2 shrinks and falls; type 3 lives 3 seconds
		// and shrinks.
		if (type == 0)
		{
			angle = Random.Range(0f, 360f);
			speed = Random.Range(80f, 200f);
			scale = Random.Range(20f, 60f);
			isSlowingDown = true;
			isGrowing = true;
			vanish = true;
		}
		else if (type == 1)
		{
			angle = Random.Range(0f, 360f);
			speed = Random.Range(120f, 200f);
			scale = Random.Range(40f, 120f);
			lifetime = 1f;
			isSlowingDown = true;
			isGrowing = true;
			vanish = true;
		}
		else if (type == 2)
		{
			speed = Random.Range(300f, 600f);
			scale = Random.Range(20f, 60f);
			angle = Random.Range(0f, 360f);
			isSlowingDown = true;
			isShrinking = true;
			gravity = true;
		}
		else if (type == 3)
		{
			speed = Random.Range(300f, 400f);
			scale = 30f;
			lifetime = 3f;
			angle = Random.Range(0f, 360f);	
			isSlowingDown = true;
			isShrinking = true;
		}

		if (!prepared)
		{
			GameObject particle = Instantiate(particlePrefab, Vector2.zero, Quaternion.identity, this.transform);
			StartCoroutine(ParticleCoroutine(particle, lifetime, speed, scale, angle, decalage, isShrinking, isGrowing, isSlowingDown, gravity, vanish));
		}
		else
		{
			preparedParticle.SetActive(true);
			preparedMotions.Add(StartCoroutine(ParticleCoroutine(preparedParticle, lifetime, speed, scale, angle, decalage, isShrinking, isGrowing, isSlowingDown, gravity, vanish)));
		}
	}

	private IEnumerator ParticleCoroutine(GameObject particle, float lifetime, float speed, float scale, float angle, Vector2 decalage, bool shrink, bool grow, bool slowdown, bool gravity, bool vanish)
	{
		RectTransform rect = particle.GetComponent<RectTransform>();
		rect.anchoredPosition = Vector2.zero;
		rect.localRotation = Quaternion.Euler(0f, 0f, angle);

		particle.transform.SetParent(particle.transform.parent);
		particle.transform.SetSiblingIndex(index);

		Vector2 pos = rect.anchoredPosition;

		// Index 0 is the root itself, so index 1 is the first child RectTransform, the part that
		// moves and scales.
		RectTransform rectParticle = particle.GetComponentsInChildren<RectTransform>()[1];
		rectParticle.localScale = new Vector2(scale, scale);
		rectParticle.anchoredPosition = decalage;
		Vector2 posParticle = rectParticle.anchoredPosition;

		Color particleColor = particle.GetComponentInChildren<Image>().color;
		particleColor.a = 1f;

		float t = 0f;
		// Shrinking reaches 0 at the end of life, and growing adds twice that rate, so the scale
		// triples. Example: scale 40 over 0.8 seconds gives 50 per second and about 120 at the
		// end.
		float sizeSpeed = scale / lifetime;
		float vanishSpeed = particleColor.a / lifetime;
		while (t < lifetime)
		{
			t += Time.deltaTime;
			posParticle += new Vector2(1f, 0f) * speed * Time.deltaTime;

			if (slowdown)
			{
				// Eases toward 0 each frame; with a lifetime of 0.8 at 60 frames per second, speed
				// loses about 8% per frame.
				speed = Mathf.Lerp(speed, 0f, (4f / lifetime) * Time.deltaTime);
			}
			rectParticle.anchoredPosition = posParticle;

			if (shrink)
			{
				scale -= sizeSpeed * Time.deltaTime;
				rectParticle.localScale = new Vector2(scale, scale); 
			}

			if (grow)
			{
				scale += 2f * sizeSpeed * Time.deltaTime;
				rectParticle.localScale = new Vector2(scale, scale); 
			}

			if (gravity)
			{
				// Falls at a steady 100 per second by moving the root, separately from the child's
				// outward travel.
				pos -= new Vector2(0f, 1f) * 100f * Time.deltaTime;
				rect.anchoredPosition = pos;
			}

			if (vanish)
			{
				particleColor.a -= vanishSpeed * Time.deltaTime;
				particle.GetComponentInChildren<Image>().color = particleColor;
			}
			yield return null;
		}
		// Prepared particles are only deactivated, so they can be reused; the others are destroyed.
		if (preparedParticles.Contains(particle))
		{
			particle.SetActive(false);
		}
		else
		{
			Destroy(particle);
		}
		yield break;
	}
}
