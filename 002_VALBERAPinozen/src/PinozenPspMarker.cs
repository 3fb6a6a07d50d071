using UnityEngine;
namespace VALBERA.Pinozen{public sealed class PinozenPspMarker:MonoBehaviour{}}
