/*
 * The demo file format: plain serializable classes with public fields, written and read by
 * DemoStore through JsonUtility. DemoRecorder fills them frame by frame and DemoPlayer reads them
 * back. A charge of -1 means the weapon has no such field.
 */
using System;
using System.Collections.Generic;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    /// <summary>一段录像：关卡、帧率、创建时间、逐帧快照与攻击/切枪事件。</summary>
    [Serializable]
    internal sealed class DemoFile
    {
        public string level;
        public int fps;
        public string createdAt;
        public List<FrameData> frames;
        public List<AttackSnap> attacks;
    }

    /// <summary>一帧：玩家、敌人、投射物、硬币与当前武器充能。</summary>
    [Serializable]
    internal sealed class FrameData
    {
        public PlayerSnap player;
        public List<EntSnap> enemies;
        public List<EntSnap> projectiles;
        public List<EntSnap> coins;
        public ChargeSnap charge;
    }

    /// <summary>玩家位姿、速度、移动状态与相机位姿。</summary>
    [Serializable]
    internal sealed class PlayerSnap
    {
        public float px, py, pz, rx, ry, rz;
        public float vx, vy, vz;
        public float dx, dy, dz;
        public float cx, cy, cz, crx, cry, crz;
        public int hp;
        public bool walking, falling, jumping, sliding, standing, boost, slowMode, dead;
        public float boostCharge;
        public string weapon;
    }

    /// <summary>敌人 / 投射物 / 硬币快照；投射物借 health 存 damage，weapon 存 weaponType，硬币借 weapon 存 shot。</summary>
    [Serializable]
    internal sealed class EntSnap
    {
        public int seq;
        public string type;
        public float px, py, pz, rx, ry, rz;
        public float health;
        public bool dead;
        public string weapon;
    }

    /// <summary>攻击或切枪事件（kind = fire / punch / switch），weapon 为 "Type.Method"。</summary>
    [Serializable]
    internal sealed class AttackSnap
    {
        public int frame;
        public string kind;
        public string weapon;
        public string goName;
        public int variation;
        public bool alt;
        public int arg;
        public int argCount;
        public string argType;
        public int chargeInt;
        public float chargeFloat;
    }

    /// <summary>当前武器组件的充能：类型名、对象名、primaryCharge 与首个浮点充能字段。</summary>
    [Serializable]
    internal sealed class ChargeSnap
    {
        public string type;
        public string goName;
        public int chargeInt = -1;
        public float chargeFloat = -1f;
    }
}
