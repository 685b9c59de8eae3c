/*
 * These types hold the serializable settings of one terrain document. Terrain is the root and owns
 * a Definition, a BuildDefinition, viewport preferences, two layer managers, lighting parameters
 * and graph definitions. XmlSerializer writes members marked XmlAttribute as attributes and the
 * other public read/write members as child elements. The field initializers supply a new
 * document's defaults. On load, XmlSerializer builds each object with its parameterless
 * constructor and then overwrites the defaults with stored values, so a value missing from the
 * file keeps its default. Definition.TrueScale is computed from static factors in EngineContext
 * rather than stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Gaea.Core.World;
using Gaea.Core;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Runtime;


namespace Gaea.Engine.Core.World
{
    /// <summary>
    /// Height and Scale start at 2600 and 5000 and are written as child elements because neither is
    /// marked XmlAttribute.
    /// </summary>
    [Serializable]
    public class Definition
    {
        public Definition()
        {
        }


        private float _height = 2600f;


        private float _scale = 5000f;


        public float Height
        {
            get { return _height; }
            set { _height = value; }
        }


        public float Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }


        /// <summary>
        /// Public but excluded from XML, so its value exists only in memory and reads back as 0
        /// after loading.
        /// </summary>
        [XmlIgnore]
        public float _tiledScale;


        /// <summary>
        /// TrueScale has no setter, so it is recomputed on every read and never written. With the
        /// defaults, 5000 / 100 * 1 gives 50. The float is widened to double, rounded to six
        /// decimals with halves going away from zero, and narrowed back to float. Changing
        /// EngineContext.ScaleDivisor or ScaleMultiplier changes the result for every Definition.
        /// </summary>
        public float TrueScale
        {
            get
            {
                return (float)Math.Round(Scale / EngineContext.ScaleDivisor * EngineContext.ScaleMultiplier, 6, MidpointRounding.AwayFromZero);
            }
        }
    }


    /// <summary>
    /// Both ids are Guid.Empty until set, because the struct has no constructor that assigns them.
    /// </summary>
    [Serializable]
    public struct Ownership
    {
        private Guid _creator;
        private Guid _lastEdit;

        [XmlAttribute]
        public Guid Creator
        {
            get { return _creator; }
            set { _creator = value; }
        }

        [XmlAttribute]
        public Guid LastEdit
        {
            get { return _lastEdit; }
            set { _lastEdit = value; }
        }
    }


    [Serializable]
    public struct Resolution
    {
        private int _working;
        private int _final;


        /// <summary>
        /// As with any struct, new Resolution() bypasses these defaults and gives 0 for both. new
        /// Resolution(1024) gives Working 1024 and Final 2048.
        /// </summary>
        public Resolution(int working = 512, int final = 2048)
        {
            _working = working;
            _final = final;
        }


        [XmlAttribute]
        public int Working
        {
            get { return _working; }
            set { _working = value; }
        }


        [XmlAttribute]
        public int Final
        {
            get { return _final; }
            set { _final = value; }
        }
    }


    [Serializable]
    public class Terrain
    {
        public Terrain()
        {
        }


        /// <summary>
        /// A public field rather than a property, which XmlSerializer still writes as an attribute.
        /// </summary>
        [XmlAttribute]
        public int InfinityTabIndex;


        /// <summary>
        /// Each new Terrain gets a fresh id. Loading a document replaces it through the Id setter
        /// with the stored one.
        /// </summary>
        Guid _id = Guid.NewGuid();


        [XmlAttribute]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }


        Gaea.Core.World.BuildDefinition _build = new Gaea.Core.World.BuildDefinition();


        /// <summary>
        /// Starts as the running program's file format version. When a file carries this attribute,
        /// loading overwrites it, so after a load it holds the version the file declares.
        /// </summary>
        [XmlAttribute]
        public String Def = Constants.FileFormatVersion.ToString(4);


        public Gaea.Core.World.BuildDefinition Build
        {
            get { return _build; }
            set { _build = value; }
        }


        Definition _definition = new Definition();


        public Definition Definition
        {
            get { return _definition; }
            set { _definition = value; }
        }


        /// <summary>
        /// New documents use the graph workflow. EngineContext skips or adds progress reports
        /// depending on whether this is Classic, Graph or Simple.
        /// </summary>
        Workflow _workflow = Workflow.Graph;


        [XmlAttribute]
        public Workflow Workflow
        {
            get { return _workflow; }
            set { _workflow = value; }
        }


        string _name;


        [XmlAttribute]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }


        bool _hasResource;


        [XmlAttribute]
        public bool HasResource
        {
            get { return _hasResource; }
            set { _hasResource = value; }
        }


        string _prefix;


        [XmlAttribute]
        public string Prefix
        {
            get { return _prefix; }
            set { _prefix = value; }
        }


        int _exportFormat;


        [XmlAttribute]
        public int ExportFormat
        {
            get { return _exportFormat; }
            set { _exportFormat = value; }
        }


        /// <summary>
        /// Format starts at 1, while ExportFormat, Resample and BakingPreference start at 0.
        /// </summary>
        int _format = 1;


        [XmlAttribute]
        public int Format
        {
            get { return _format; }
            set { _format = value; }
        }


        int _resample;


        [XmlAttribute]
        public int Resample
        {
            get { return _resample; }
            set { _resample = value; }
        }


        int _bakingPreference;


        [XmlAttribute]
        public int BakingPreference
        {
            get { return _bakingPreference; }
            set { _bakingPreference = value; }
        }


        ViewportPreferences _viewportPreferences = new ViewportPreferences();


        public ViewportPreferences ViewportPreferences
        {
            get { return _viewportPreferences; }
            set { _viewportPreferences = value; }
        }


        /// <summary>
        /// EngineContext reads this manager's Current layer, Count and Seed when it reports
        /// progress and generates terrain.
        /// </summary>
        LayerManager _layers = new LayerManager();


        public LayerManager Layers
        {
            get { return _layers; }
            set { _layers = value; }
        }


        ParamList _lighting = new ParamList();


        public ParamList Lighting
        {
            get { return _lighting; }
            set { _lighting = value; }
        }


        /// <summary>
        /// A second, separate layer collection, serialized as its own element.
        /// </summary>
        LayerManager _internal = new LayerManager();


        public LayerManager Internal
        {
            get { return _internal; }
            set { _internal = value; }
        }


        /// <summary>
        /// Unlike the other complex members, this one has no initializer, so it is null on a new
        /// Terrain until something assigns it.
        /// </summary>
        Gaea.Core.World.GraphData _graphData;


        public Gaea.Core.World.GraphData GraphData
        {
            get { return _graphData; }
            set { _graphData = value; }
        }


        bool _persistCache;


        [XmlAttribute]
        public bool PersistCache
        {
            get { return _persistCache; }
            set { _persistCache = value; }
        }


        /// <summary>
        /// The central cache is on by default, while PersistCache starts false.
        /// </summary>
        bool _useCentralCache = true;


        [XmlAttribute]
        public bool UseCentralCache
        {
            get { return _useCentralCache; }
            set { _useCentralCache = value; }
        }


        /// <summary>
        /// Observers of this collection are told when graphs are added or removed. Assigning a new
        /// collection through the setter does not carry those subscriptions across.
        /// </summary>
        ObservableCollection<GraphDefinition> _graphs = new ObservableCollection<GraphDefinition>();


        public ObservableCollection<GraphDefinition> Graphs
        {
            get { return _graphs; }
            set { _graphs = value; }
        }
    }


    /// <summary>
    /// The defaults are azimuth 33, brightness 1.33 and heading 300. Water is off with level 0, and
    /// the position and rotation vectors are zeroed. Position and Rotation have no XmlAttribute, so
    /// they are written as child elements.
    /// </summary>
    [Serializable]
    public class ViewportPreferences
    {
        public ViewportPreferences()
        {
        }


        double azimuth = 33d;
        double brightness = 1.33;
        double heading = 300d;
        Vector3 position = new Vector3();
        Vector3 rotation = new Vector3();


        [XmlAttribute]
        public double Azimuth
        {
            get { return azimuth; }
            set { azimuth = value; }
        }


        [XmlAttribute]
        public double Brightness
        {
            get { return brightness; }
            set { brightness = value; }
        }


        [XmlAttribute]
        public double Heading
        {
            get { return heading; }
            set { heading = value; }
        }


        double waterLevel;


        [XmlAttribute]
        public double WaterLevel
        {
            get { return waterLevel; }
            set { waterLevel = value; }
        }


        bool water;


        [XmlAttribute]
        public bool Water
        {
            get { return water; }
            set { water = value; }
        }


        int material;


        [XmlAttribute]
        public int Material
        {
            get { return material; }
            set { material = value; }
        }


        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }


        public Vector3 Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }
    }
}
