/*
 * Models a cart layout as a chassis plus a list of components, each with a 2D/3D pose inherited
 * from HavePosition. A component's pose can be read as a 2D tuple or turned into a QT_Transform,
 * and components are found by name. Components carry a status object and virtual draw hooks that
 * subclasses may override. The attribute classes at the end tag fields and types with descriptions
 * and per-locale translations, and Component values are serialized through JSONLoader<Component>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CycleGUI;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using System.Numerics;
using static CalvanexWeaverUtilities.Utilities.I18N;
using Newtonsoft.Json;


namespace DetourCore.CartDefinition
{
    public class HavePosition
    {
        [FieldMember(Description = "2D坐标")]
        [DocumentTranslation(locale = "en", Description = "2D Coordinates")]
        [DocumentTranslation(locale = "ja", Description = "2D座標")]
        public float x;
        [FieldMember(Description = "2D坐标")]
        [DocumentTranslation(locale = "en", Description = "2D Coordinates")]
        [DocumentTranslation(locale = "ja", Description = "2D座標")]
        public float y;
        /// <summary>
        /// Heading in degrees; QT converts it to radians and passes it as the roll argument, which
        /// System.Numerics applies about the Z axis, so it turns the pose within the x–y plane.
        /// </summary>
        [FieldMember(Description = "2D坐标")]
        [DocumentTranslation(locale = "en", Description = "2D Coordinates")]
        [DocumentTranslation(locale = "ja", Description = "2D座標")]
        public float th;
        [FieldMember(Description = "3D位姿")]
        [DocumentTranslation(locale = "en", Description = "3D Pose")]
        [DocumentTranslation(locale = "ja", Description = "3D姿勢")]
        public float z;
        /// <summary>
        /// Degrees, passed as the yaw argument (rotation about the Y axis) in QT.
        /// </summary>
        [FieldMember(Description = "3D位姿")]
        [DocumentTranslation(locale = "en", Description = "3D Pose")]
        [DocumentTranslation(locale = "ja", Description = "3D姿勢")]
        public float alt;
        /// <summary>
        /// Degrees, passed as the pitch argument (rotation about the X axis) in QT, despite the
        /// field's name.
        /// </summary>
        [FieldMember(Description = "3D位姿")]
        [DocumentTranslation(locale = "en", Description = "3D Pose")]
        [DocumentTranslation(locale = "ja", Description = "3D姿勢")]
        public float roll;
        /// <summary>
        /// Returns a new tuple on each read and drops z, alt and roll.
        /// </summary>
        public Tuple<float, float, float> Get2dP => Tuple.Create(x, y, th);
        /// <summary>
        /// Builds a new transform on every read, so edits to the pose fields show up at the next
        /// read.
        /// </summary>
        public QT_Transform QT
        {
            get
            {
                // Degrees become radians by /180*pi, e.g. th = 90 gives about 1.5708 rad about Z.
                var Q = Quaternion.CreateFromYawPitchRoll(alt / 180 * 3.1415925f, roll / 180 * 3.1415925f, th / 180 * 3.1415925f);
                var T = new Vector3(x, y, z);
                var qt = new QT_Transform() { Q = Q, T = T };
                // Runs only after Q and T are assigned on the new transform.
                qt.computeMat();
                return qt;
            }
        }
    }
    public class LayoutDefinition
    {
        public LayoutDefinition()
        {
        }
        public class CartLayout
        {
            [ComponentType(Name = "底盘")]
            [DocumentTranslation(locale = "en", Name = "Base")]
            [DocumentTranslation(locale = "ja", Name = "ベース")]
            public class Base
            {
                public float width;
                public float length;
                public float[] contour;
            }
            public Base chassis = new Base();
            public List<Component> components = new List<Component>();
            /// <summary>
            /// Returns the first component whose name matches, in list order, so a duplicate name
            /// hides later entries; returns null when none match.
            /// </summary>
            public Component FindByName(string name)
            {
                return components.FirstOrDefault(p => p.name == name);
            }
        }
        public class ComponentType : DocumentAttribute
        {
        }
        public class ComponentStat
        {
            [StatusMember(Name = "self-fit")]
            [DocumentTranslation(locale = "en", Name = "self-fit")]
            [DocumentTranslation(locale = "ja", Name = "自己適合")]
            public float selfFitting;
        }
        /// <summary>
        /// Makes Newtonsoft.Json read and write Component values through
        /// JSONLoader&lt;Component&gt;.
        /// </summary>
        [JsonConverter(typeof(JSONLoader<Component>))]
        public class Component : HavePosition
        {
            public int id;
            public string name;
            [FieldMember(Description = "时间偏移毫秒")]
            [DocumentTranslation(locale = "en", Description = "Time bias(ms)")]
            [DocumentTranslation(locale = "ja", Description = "時間オフセット(ms)")]
            public int time_bias_ms;
            [FieldMember(Description = "耦合系数")]
            [DocumentTranslation(locale = "en", Description = "Fit TC factor")]
            [DocumentTranslation(locale = "ja", Description = "適合係数")]
            public double fitTCfactor;
            [FieldMember(Description = "定位平移精度")]
            [DocumentTranslation(locale = "en", Description = "Positioning Translation Accuracy")]
            [DocumentTranslation(locale = "ja", Description = "位置決めの並進精度")]
            public float xySigma;
            [FieldMember(Description = "定位角度精度")]
            [DocumentTranslation(locale = "en", Description = "Positioning Rotation Accuracy")]
            [DocumentTranslation(locale = "ja", Description = "位置決めの回転精度")]
            public float thSigma;
            internal int countdown;
            internal bool draw_layout;
            /// <summary>
            /// Virtual so a subclass can supply a status of its own ComponentStat type.
            /// </summary>
            public virtual ComponentStat status { get; set; }
            /// <summary>
            /// Casts status to T: a null status comes back as null, and a status of a different
            /// type throws InvalidCastException.
            /// </summary>
            public T GetStatus<T>() where T : ComponentStat => (T)status;
            public virtual void DrawLayout(Painter p, string prefix)
            {
            }
            public virtual void DrawWorld(Painter p, string prefix)
            {
            }
        }
        [ComponentType(Name = "旋转台")]
        [DocumentTranslation(locale = "en", Name = "Rotator")]
        [DocumentTranslation(locale = "ja", Name = "回転台")]
        public class Rotator : Component
        {
            /// <summary>
            /// Defaults to a 200 by 200 footprint.
            /// </summary>
            public float length = 200;
            public float width = 200;
        }
        [ComponentType(Name = "轮子")]
        [DocumentTranslation(locale = "en", Name = "Wheel")]
        [DocumentTranslation(locale = "ja", Name = "輪子")]
        public class Wheel : Component
        {
            public int platform;
            public float scale;
            public float radius = 200f;
        }
    }
    /// <summary>
    /// Base for the member-tagging attributes below, which differ only by their type.
    /// </summary>
    public class AdaptedDoc : DocumentAttribute
    {
    }
    public class MethodMember : AdaptedDoc { }
    public class FieldMember : AdaptedDoc { }
    public class StatusMember : AdaptedDoc { }
    public class DebugMember : AdaptedDoc { }
    public class NoEdit : Attribute { }
}
