/*
 * An empty component type; it adds no fields or behaviour of its own.
 */
using UnityEngine;
namespace HeadmanPortrait
{
    public sealed class HeadmanPortraitMarker : MonoBehaviour { }
}
