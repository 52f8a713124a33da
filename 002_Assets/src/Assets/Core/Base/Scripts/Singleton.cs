using UnityEngine;

//Generic Singleton class limits any object to one instance per runtime
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    //Lock variable to prevent multiple thread calls
    private static object m_Lock = new object();
    
    private static T m_Instance;

    //Property to handle simultaneous thread calls
    public static T Instance
    {
        get
        {
            lock (m_Lock)
            {
                //Only one instance of the object can exist at any single time
                if (m_Instance == null)
                {
                    // An instance already in the scene is reused. Only an object created here is
                    // marked DontDestroyOnLoad, so a found one still goes away with its scene.
                    m_Instance = (T) FindObjectOfType(typeof(T));

                    //Create a new GameObject if an instance isn't found
                    if (m_Instance == null)
                    {
                        var singletonObject = new GameObject();
                        m_Instance = singletonObject.AddComponent<T>();
                        singletonObject.name = typeof(T) + " (Singleton)";

                        //DontDestroyOnLoad keeps the singleton object alive across scene loads
                        DontDestroyOnLoad(singletonObject);
                    }
                }

                return m_Instance;
            }
        }
    }

    private void OnDestroy()
    {
        // Clears the cache only when the cached component is the one being destroyed, so
        // destroying a duplicate keeps the live instance.
        if (m_Instance == (MonoBehaviour) this)
        {
            m_Instance = null;
        }
    }

}
