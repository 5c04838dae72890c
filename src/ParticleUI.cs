using UnityEngine;
using UnityEngine.UI;
using System.Collections;   //For using IEnumerator
using System.Collections.Generic;  //For using List<>

//Class used to manage the particle effect
public class ParticleUI : MonoBehaviour {
    //References
    public GameObject particlePrefab;
    //Colors
    public Color golden, white;
    public Color[] fireworksColor;
    //Reference to the sibling index for proper emitter ordening
    int index;
    [HideInInspector]
    public bool isActive = true;  //If true, the constant emitter will spawn particles
    float screenHeight;
    int deadCount;
    List<GameObject> allParticles = new List<GameObject>();  //List for pooling
    List<GameObject> particlesDead = new List<GameObject>(); //List for dead particles
    Dictionary<GameObject, Coroutine> motions = new Dictionary<GameObject, Coroutine>(); //Motion of each pooled particle

    //Awake is used to initialize any variables or game state before the game starts
    void Awake() {
        float aspect = (float)Screen.width / Screen.height;
        // Height in the same units as a 800-wide screen, e.g. 16:9 gives 800 / 1.778 = 450.
        screenHeight = 800f / aspect;
    }

    void Start() {
        // Particles are reparented beside this emitter and take this index so they draw at the
        // emitter's place in the hierarchy.
        index = transform.GetSiblingIndex();
    }

    //Coroutine used to spawn a burst of particles
    public IEnumerator BurstEmitter(int type, int particlePerBurst, float seconds) {
        float t = 0;
        float step = 0;
        float s = 0;
        while (s < seconds) {
            s += Time.deltaTime;
            t += Time.deltaTime;
            // The first burst fires on the first frame because step starts at 0; later bursts wait
            // a random 0.2 to 1 second.
            if (t > step) {
                //Set position
                float x = Random.Range(-350f, 350f);   //Min = -screenWidth/2f
                // Bursts stay within the middle 90% of the screen height, centered on zero.
                float y = Random.Range(-screenHeight * 0.45f, screenHeight * 0.45f);
                // Moving the emitter moves every particle spawned after it, since each one starts
                // at the emitter's position.
                GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                for (int i = 0; i < particlePerBurst; i++) {
                    SpawnParticle(type);
                }
                t = 0;
                step = Random.Range(0.2f, 1f);
            }
            yield return null;
        }
    }

    //Spawns a burst of particles for the stars effect
    public void StarsBurstEmitter(int type, int particlePerBurst) {
        for (int i = 0; i < particlePerBurst; i++) {
            SpawnParticle(type);
        }
    }

    //Creates needed amount of particles for a constant emittion effect
    public void PrepareConstantEmitter(int particlePerSecond, float lifetime) {
        // Pool size covers a full lifetime of emission, e.g. 10 per second for 1.5 seconds gives
        // 15 particles.
        int particleToCreate = Mathf.CeilToInt(particlePerSecond * lifetime);
        for (int i = 0; i < particleToCreate; i++) {
            GameObject particle = Instantiate(particlePrefab, Vector2.zero, Quaternion.identity, transform);
            particle.SetActive(false);
            allParticles.Add(particle);
        }
    }

    //Coroutine used to spawn particles at a constant rate
    public IEnumerator ConstantEmitter(int particlePerSecond, float lifetime) {
        // Every pooled particle is deactivated and counted as dead, so restarting the emitter
        // starts again from an empty screen.
        deadCount = allParticles.Count;
        particlesDead.Clear();
        // Motions still running from the last start are stopped, or they would hand their
        // particles back to the dead list a second time.
        foreach (Coroutine motion in motions.Values) StopCoroutine(motion);
        //Put every particle in the dead list
        for (int i = 0; i < deadCount; i++) {
            allParticles[i].SetActive(false);
            particlesDead.Add(allParticles[i]);
        }
        isActive = true;
        float t = 0.0f;
        // With particlePerSecond at zero the step is infinite and nothing spawns.
        float step = 1.0f / particlePerSecond;
        //While we are active and the particle effect has not been destroyed
        while (isActive && this != null) {
            t += Time.deltaTime;
            if (t > step) {
                //Calculate how many particle to spawn
                int particleToSpawn = Mathf.RoundToInt(t / step);
                //Make sure we don't spawn too many particles
                if (particleToSpawn > deadCount) {
                    // Never takes more than the pool holds, so particlesDead[0] is only read while
                    // a particle is free.
                    particleToSpawn = deadCount;
                }
                for (int i = 0; i < particleToSpawn; i++) {
                    //Random particle decalage from the center
                    float decalageMax = Random.Range(0.0f, 50.0f);
                    decalageMax = Random.Range(-decalageMax, decalageMax);
                    //Get the first dead particle and remove from the list
                    GameObject particle = particlesDead[0];
                    particlesDead.RemoveAt(0);
                    //Decrement dead count
                    deadCount--;
                    //Reactivate it
                    particle.SetActive(true);
                    //Start particle behavior
                    motions[particle] = StartCoroutine(ParticleCoroutine(particle, lifetime, Random.Range(120f, 150f), Random.Range(20f, 60f), 90f, white, new Vector2(0, decalageMax), true, false, false, false, false));
                }
                // Any leftover time is dropped after spawning instead of carried over.
                t = 0.0f;
            }
            yield return null;
        }
    }

    //Spawns an animated particle according to given params
    void SpawnParticle(int type) {
        //Variables
        float speed = 0.0f, angle = 90f, scale = 0f;
        Color color = white;
        Vector2 decalage = Vector2.zero;
        bool shrink = false;
        bool slowdown = false;
        float lifetime = 2.0f;
        bool varyCore = false;
        bool gravity = false;
        // Type 0 is a short golden spark, 1 a drifting white particle, 2 a colored falling
        // firework, 3 and 4 slow spreading stars, golden for 3.
        if(type == 0) {
            //Random angle [0,360]
            angle = Random.Range(0f, 360f);
            //Random speed [50,200]
            speed = Random.Range(50f, 200f);
            //Random scale [10,40]
            scale = Random.Range(10f, 40f);
            lifetime = 0.5f;
            color = golden;
        }
        else if (type == 1) {
            //Random speed [120,150]
            speed = Random.Range(120f, 150f);
            //Random scale [20,60]
            scale = Random.Range(20f, 60f);
            //Random decalage for proper constant effect
            float decalageMax = Random.Range(0.0f, 50.0f);
            decalageMax = Random.Range(-decalageMax, decalageMax);
            decalage = new Vector2(0, decalageMax);
            shrink = true;
        }
        else if (type == 2) {
            //Random color
            color = fireworksColor[Random.Range(0, fireworksColor.Length)];
            //Random speed [300,600]
            speed = Random.Range(300f, 600f);
            //Random scale [20,60]
            scale = Random.Range(20f, 60f);
            //Random angle [0,360]
            angle = Random.Range(0f, 360f);
            slowdown = true;
            shrink = true;
            varyCore = true;
            gravity = true;
        }
        else if(type == 3 || type == 4) {
            //Random speed [300,400]
            speed = Random.Range(300f, 400f);
            scale = 30f;
            lifetime = 3f;
            //Random angle [0,360]
            angle = Random.Range(0f, 360f);
            slowdown = true;
            shrink = true;
            if(type == 3) {
                color = golden;
            }
        }
        // Burst particles are created fresh and destroyed when they expire, unlike the pooled
        // constant ones.
        GameObject particle = Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, transform);
        //Process its motion
        StartCoroutine(ParticleCoroutine(particle, lifetime, speed, scale, angle, color, decalage, shrink, slowdown, varyCore, gravity, true));
    }

    //Coroutine used to asynchronously process particle motion
    IEnumerator ParticleCoroutine(GameObject particle, float lifetime, float speed, float scale, float angle, Color color, Vector2 decalage, bool shrink, bool slowdown, bool varyCore, bool gravity, bool destroy) {
        //Get rect
        RectTransform rect = particle.GetComponent<RectTransform>();
        //Set position and rotation
        rect.anchoredPosition = Vector2.zero;
        rect.localRotation = Quaternion.Euler(0, 0, angle);
        //Vary the core size
        if (varyCore) {
            float coreSize = Random.Range(0f,0.9f);
            // Index 2 relies on the prefab hierarchy order: root, then the moving child, then the
            // core.
            particle.GetComponentsInChildren<RectTransform>()[2].localScale = new Vector2(coreSize, coreSize);
        }
        if (destroy) {
            // Transitory particles leave the emitter so later moves of the emitter do not drag
            // them along.
            particle.transform.SetParent(particle.transform.parent.parent);
        }
        else {
            particle.transform.SetParent(particle.transform.parent);
        }
        //Set right sibling index for proper UI drawing
        particle.transform.SetSiblingIndex(index);
        Vector2 pos = rect.anchoredPosition;
        //Get particle rect and set relevant data
        RectTransform rectParticle = particle.GetComponentsInChildren<RectTransform>()[1];
        //The image that composes our particle
        particle.GetComponentInChildren<Image>().color = color;
        rectParticle.localScale = new Vector2(scale, scale);
        rectParticle.anchoredPosition = decalage;
        Vector2 posParticle = rectParticle.anchoredPosition;
        float t = 0;
        // Shrinking at this rate brings the scale to zero exactly when lifetime ends.
        float sizeSpeed = scale / lifetime;
        while (t < lifetime) {
            t += Time.deltaTime;
            // Motion is along local x, which the rotation set earlier turns into the particle's
            // angle.
            posParticle += new Vector2(1, 0) * speed * Time.deltaTime;
            //Slowdown over time
            if (slowdown) {
                // Eases speed toward zero at a rate scaled to the lifetime, so longer particles
                // slow more gently.
                speed = Mathf.Lerp(speed, 0, 4f / lifetime * Time.deltaTime);
            }
            rectParticle.anchoredPosition = posParticle;
            //Reduce size over time
            if (shrink) {
                scale -= sizeSpeed * Time.deltaTime;
                rectParticle.localScale = new Vector2(scale, scale);
            }
            //Gravity effect
            if (gravity) {
                // Gravity moves the root at a steady 100 units per second instead of accelerating.
                pos -= new Vector2(0, 1) * 100f * Time.deltaTime;
                rect.anchoredPosition = pos;
            }

            yield return null;
        }
        //Destroy the particle if transitory
        if (destroy) {
            Destroy(particle);
        }
        //If its a permanent particle
        else {
            particle.SetActive(false);
            // Pooled particles go back to the dead list so the constant emitter can reuse them.
            particlesDead.Add(particle);
            deadCount++;
        }
    }
}
