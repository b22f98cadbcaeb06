/*
 * The singleton base resolves its instance lazily. sharedInstance returns the held T, searching
 * the scene for one and creating an object named after T when none is found. Awake lets the first
 * T to wake claim the slot and run OnInitialize. OnDestroy of the holder runs OnUninitialize and
 * frees the slot, so a later access finds or creates a new one.
 */
using UnityEngine;

namespace FGDKit.Base
{
    // The scene's one T: found in the scene or created on first use; initialised when it wakes,
    // uninitialised when it is destroyed.
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        static T s_instance;

        public static T sharedInstance
        {
            get
            {
                if (s_instance == null)
                {
                    T found = FindObjectOfType<T>();
                    if (found == null)
                    {
                        // AddComponent runs Awake at once, so the new T has already claimed the
                        // slot and initialised before the assignment below.
                        found = new GameObject(typeof(T).Name).AddComponent<T>();
                    }
                    s_instance = found;
                }
                return s_instance;
            }
        }

        /// <summary>
        /// Unlike sharedInstance, valid never searches for or creates an instance.
        /// </summary>
        public static bool valid
        {
            get { return s_instance != null; }
        }

        protected virtual void Awake()
        {
            // A second T that wakes while another holds the slot is left in the scene but never
            // initialised.
            if (s_instance == null || s_instance == this)
            {
                s_instance = (T)this;
                OnInitialize();
            }
        }

        protected virtual void OnDestroy()
        {
            if (s_instance == this)
            {
                OnUninitialize();
                s_instance = null;
            }
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnUninitialize()
        {
        }
    }
}
