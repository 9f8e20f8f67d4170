// Stand-in for the game's character, item and world-object classes. Placeholder skeleton; filled in by the game stand-in work.
using UnityEngine;
public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class Attack { }
public class HitData { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class Skills : MonoBehaviour { public enum SkillType { None = 0 } }
public class SEMan { }
public class StatusEffect : ScriptableObject { }
public class SE_Rested : StatusEffect { }
public class EffectList { }
public class ObjectDB : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class Piece : MonoBehaviour { }
public class PieceTable : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Trader : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class SpawnSystem : MonoBehaviour { }
public class Heightmap : MonoBehaviour { public enum Biome { None = 0 } }
public class TerrainComp : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class RandEventSystem : MonoBehaviour { }
public class PlayerProfile { }
public class PlayerCustomizaton : MonoBehaviour { }
public enum PlayerStatType { Deaths = 0 }
public interface Hoverable { }
public interface Interactable { }
public class Talker : MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }
public struct Vector2i { public int x, y; }
public class SaveSystem { }
