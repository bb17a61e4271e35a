using System;
using UnityEngine;

// Aide affichée à l'ouverture du projet dans Unity.
public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;
    /// <summary>
    /// Used by editor code not shown here to tell whether the layout has already been applied.
    /// </summary>
    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
