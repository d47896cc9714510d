// Stand-in for the game's characters (assembly_valheim): Character, Humanoid, Player, status
// effects, skills, ragdolls and creature AI, each patched method doing the plain vanilla thing.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public SEMan m_seman;
    public float m_health = 25f;
    public float m_maxHealth = 25f;
    public bool m_dead;
    public bool m_tamed;
    public bool m_swimming;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
    }

    /// <summary>
    /// Health is held in plain fields here; vanilla keeps it in the character's ZDO, so other
    /// clients share it.
    /// </summary>
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsSwimming() => m_swimming;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public void SetMaxHealth(float health, bool flashBar)
    {
        m_maxHealth = health;
        m_health = Mathf.Min(m_health, health);
    }

    /// <summary>
    /// Adds the health at once and ignores showText; vanilla routes healing through the owner and
    /// can show floating heal text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_health + hp, GetMaxHealth());

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Only five slots exist here, so utility, shoulder and ammo items fall to the default branch
    /// and are refused; vanilla Humanoid has slots for those types too.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        // No weapon or tool is taken in hand while swimming.
        if (item.IsHandItem() && IsSwimming()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            default:
                if (!item.IsHandItem()) return false;
                UnequipItem(m_rightItem);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem }) UnequipItem(item);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem);

    /// <summary>Hand items are put away while swimming.</summary>
    public void UpdateEquipment(float dt)
    {
        if (IsSwimming()) HideHandItems();
    }

    /// <summary>
    /// Unequips both hand items for good; vanilla remembers hidden hand items so that they can be
    /// shown again after swimming.
    /// </summary>
    public bool HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return false;
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
        return true;
    }

    public virtual void OnRagdollCreated(Ragdoll ragdoll) { }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (amount >= item.m_stack) inventory.RemoveItem(item);
        else inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        MoreSpace,
        WrongBiome,
        NeedCultivated,
    }

    [Serializable]
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public class EquipQueueData
    {
        public ItemDrop.ItemData m_item;
        public bool m_equip;
        public float m_duration;
        public float m_time;
    }

    public static Player m_localPlayer;

    public List<Food> m_foods = new List<Food>();
    public float m_foodUpdateTimer;
    public float m_foodRegenTimer;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxStamina = 50f;
    public float m_maxEitr;
    public float m_maxCarryWeight = 300f;
    public float m_maxPlaceDistance = 5f;
    public float m_autoPickupRange = 2f;
    public int m_comfortLevel = 1;
    public bool m_sleeping;
    public bool m_noPlacementCost;
    public Skills m_skills;
    public GameObject m_tombstone;
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<EquipQueueData> m_equipQueue = new List<EquipQueueData>();
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_placementGhostValid;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateEquipQueue(dt);
        UpdateEquipment(dt);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    /// <summary>
    /// Drops the amount and icon; vanilla passes both on to MessageHud.ShowMessage.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    public SEMan GetSEMan() => m_seman;

    /// <summary>
    /// Gives the local profile's ID for every Player instance; vanilla reads the ID stored with
    /// each player's own network object.
    /// </summary>
    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();

    public bool IsSleeping() => m_sleeping;

    public bool NoCostCheat() => m_noPlacementCost;

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    // ---- food ----

    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            if (m_foodUpdateTimer >= 1f) m_foodUpdateTimer -= 1f;
            foreach (Food food in m_foods.ToArray())
            {
                if (!forceUpdate) food.m_time -= 1f;
                if (food.m_time <= 0f)
                {
                    m_foods.Remove(food);
                    continue;
                }
                // Each value fades as the food burns down.
                var shared = food.m_item.m_shared;
                float left = (float)Math.Pow(Mathf.Clamp01(food.m_time / shared.m_foodBurnTime), 0.3);
                food.m_health = shared.m_food * left;
                food.m_stamina = shared.m_foodStamina * left;
                food.m_eitr = shared.m_foodEitr * left;
            }
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp, true);
            SetMaxStamina(stamina, true);
            SetMaxEitr(eitr, true);
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        if (regen <= 0f) return;
        float multiplier = 1f;
        m_seman.ModifyHealthRegen(ref multiplier);
        Heal(regen * multiplier, true);
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public void SetMaxStamina(float stamina, bool flashBar) => m_maxStamina = stamina;

    public void SetMaxEitr(float eitr, bool flashBar) => m_maxEitr = eitr;

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name != item.m_shared.m_name) continue;
            if (food.CanEatAgain()) return true;
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        if (m_foods.Count < 3) return true;
        foreach (Food food in m_foods)
            if (food.CanEatAgain()) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        var shared = item.m_shared;
        Food eaten = m_foods.Find(f => f.m_item.m_shared.m_name == shared.m_name);
        if (eaten == null)
        {
            if (m_foods.Count < 3)
            {
                eaten = new Food();
                m_foods.Add(eaten);
            }
            else
            {
                foreach (Food food in m_foods)
                    if (food.CanEatAgain() && (eaten == null || food.m_time < eaten.m_time)) eaten = food;
                if (eaten == null) return false;
            }
        }
        eaten.m_name = shared.m_name;
        eaten.m_item = item;
        eaten.m_time = shared.m_foodBurnTime;
        eaten.m_health = shared.m_food;
        eaten.m_stamina = shared.m_foodStamina;
        eaten.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    // ---- equipping ----

    public void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, true);

    public void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, false);

    private void Queue(ItemDrop.ItemData item, bool equip)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        m_equipQueue.Add(new EquipQueueData { m_item = item, m_equip = equip, m_duration = item.m_shared.m_equipDuration });
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_equipQueue.Exists(q => q.m_item == item);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.RemoveAll(q => q.m_item == item);

    public void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0) return;
        var action = m_equipQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_equipQueue.RemoveAt(0);
        if (action.m_equip) EquipItem(action.m_item);
        else UnequipItem(action.m_item);
    }

    // ---- death ----

    public void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        m_dead = true;
        CreateTombStone();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(true);
        m_skills.OnDeath();
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        var zone = ZoneSystem.instance;
        if (zone.GetGlobalKey(GlobalKeys.DeathDeleteItems))
        {
            m_inventory.RemoveAll();
            return;
        }
        if (zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped)) m_inventory.RemoveUnequipped();
        if (!zone.GetGlobalKey(GlobalKeys.DeathKeepEquip)) UnequipAllItems();
        if (!m_inventory.GetAllItems().Exists(i => !i.m_equipped && !i.m_shared.m_questItem)) return;
        var tombStone = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        tombStone.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        var profile = Game.instance.GetPlayerProfile();
        tombStone.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
    }

    public void OnSpawned(bool spawnValkyrie) => m_dead = false;

    // ---- guardian power ----

    public void SetGuardianPower(string name)
    {
        m_guardianSE = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    /// <summary>
    /// Applies the power at once, and only to this player; vanilla plays an emote first and then
    /// gives the effect to every player within range.
    /// </summary>
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- crafting and building ----

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in piece.m_resources)
            if (req.m_resItem && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount * amount)
                return false;
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return false;
            }
            else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)
                     && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return false;
            }
        }
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
        foreach (var req in piece.m_resources)
        {
            if (!req.m_resItem || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown && !m_knownMaterial.Contains(name)) return false;
            if (mode == RequirementMode.CanAlmostBuild && !m_inventory.HaveItem(name)) return false;
            if (mode == RequirementMode.CanBuild && !m_noPlacementCost && m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    /// <summary>The first requirement of the recipe that the inventory holds enough of.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount)
    {
        foreach (var req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) < req.m_amount) continue;
            amount = req.m_amount;
            extraAmount = 0;
            return inventory.GetItem(name) ?? req.m_resItem.m_itemData;
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
            if (req.m_resItem && req.m_amount > 0)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount * multiplier, itemQuality);
    }

    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    /// <summary>Places the selected piece where the ghost stands.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        var piece = GetSelectedPiece();
        if (takeInput && piece) TryPlacePiece(piece);
    }

    /// <summary>
    /// Ignores m_placementStatus and m_placementGhostValid; vanilla refuses to place a piece while
    /// the ghost's placement status is not valid.
    /// </summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        var at = m_placementGhost ? m_placementGhost.transform : transform;
        var placed = Object.Instantiate(piece.gameObject, at.position, at.rotation).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    /// <summary>Judges the ghost where it stands: cultivated ground where the piece needs it.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        // Only the cultivated-ground rule can make the status anything but Valid here; vanilla
        // also checks space, biome, warded areas and more, so MoreSpace and WrongBiome are never
        // set.
        if (!m_placementGhost) return;
        m_placementStatus = PlacementStatus.Valid;
        var piece = m_placementGhost.GetComponent<Piece>();
        var pos = m_placementGhost.transform.position;
        if (piece && piece.m_cultivatedGroundOnly)
        {
            var heightmap = Heightmap.FindHeightmap(pos);
            if (heightmap == null || !heightmap.IsCultivated(pos)) m_placementStatus = PlacementStatus.NeedCultivated;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;
}

public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se ? AddStatusEffect(se, resetTime) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }

    private IEnumerable<SE_Stats> Stats()
    {
        foreach (var se in m_statusEffects)
            if (se is SE_Stats stats) yield return stats;
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (var s in Stats()) drain += baseDrain * s.m_runStaminaDrainModifier;
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (var s in Stats()) staminaUse += baseStaminaUse * s.m_jumpStaminaUseModifier;
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (var s in Stats()) damage += baseDamage * s.m_fallDamageModifier;
        damage = Mathf.Max(0f, damage);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (var s in Stats()) regenMultiplier *= s.m_healthRegenMultiplier;
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var s in Stats()) limit += s.m_addMaxCarryWeight;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public float m_cooldown;
    public int m_nameHash;
    public Character m_character;

    public int NameHash() => m_nameHash == 0 ? m_nameHash = name.GetStableHashCode() : m_nameHash;

    public StatusEffect Clone()
    {
        var clone = Object.Instantiate(this);
        clone.name = name;
        return clone;
    }

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect
{
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_blockStaminaUseFlatValue;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_runStaminaUseModifier;
    public float m_staggerModifier;
    public float m_timedBlockBonus;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addArmor;
    public float m_armorMultiplier;
    public float m_raiseSkillModifier;
    public float m_skillLevelModifier;
    public float m_skillLevelModifier2;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_windMovementModifier;
    public float m_windRunStaminaModifier;
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_adrenalineUpFront;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    /// <summary>Rested lasts the base time plus the time per comfort level above the first.</summary>
    public override void Setup(Character character)
    {
        int comfort = character is Player player ? player.m_comfortLevel : 1;
        m_ttl = m_baseTTL + Mathf.Max(0, comfort - 1) * m_TTLPerComfortLevel;
        base.Setup(character);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Axes = 7,
        Bows = 8,
        Run = 102,
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public float m_DeathLowerFactor = 0.25f;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    /// <summary>Adds the factor to the skill's progress; each whole point of progress is a level.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        var skill = GetSkill(skillType);
        skill.m_accumulator += factor;
        while (skill.m_accumulator >= 1f && skill.m_level < 100f)
        {
            skill.m_accumulator -= 1f;
            skill.m_level += 1f;
        }
    }

    public void OnDeath()
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    public void Awake() => InvokeRepeating(nameof(DestroyNow), m_ttl, 1f);

    public void DestroyNow() => Object.Destroy(gameObject);
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;

    public virtual void Awake() => m_character = GetComponent<Character>();
}

public class MonsterAI : BaseAI
{
    public float m_fleeIfLowHealth = 0.2f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeing;

    /// <summary>A creature whose health falls below its flee threshold runs away.</summary>
    public bool UpdateAI(float dt)
    {
        m_fleeing = m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth;
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public float m_fedDuration = 30f;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Hungry once the last feeding is longer ago than the fed duration.</summary>
    public bool IsHungry()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return false;
        double lastFed = zdo.GetLong(ZDOVars.s_tameLastFeeding) / (double)TimeSpan.TicksPerSecond;
        return ZNet.instance.GetTimeSeconds() - lastFed > m_fedDuration;
    }
}
