/*
 * Builds and configures the ground-texture map locator. CreateInstance creates a GroundTexMap that
 * holds this object as its settings, logs the name and filename, and loads the file when one is
 * set. The remaining public fields are tunable values with defaults: distances, thresholds,
 * per-step and base error terms, feature switches and a region size.
 */
using DetourCore.Algorithms;
using DetourCore.Types;
using FundamentalLib;
using DaltaRel;
using static LessokajiWeaverUtilities.Utilities.I18N;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;


namespace DetourCore.LocatorTypes
{
    [PosSettingsType(Name = "地面纹理地图", setting = typeof(GroundTexMapSettings), nameDefault = "ground")]
    [DocumentTranslation(Name = "Ground Texture Map", locale = "en")]
    [DocumentTranslation(Name = "地面テクスチャーマップ", locale = "ja")]
    public class GroundTexMapSettings : Locator.PosSettings
    {
        protected override Locator CreateInstance()
        {
            // The new locator gets this settings object itself, not a copy of its values.
            var ins = new GroundTexMap() { settings = this };
            Console.WriteLine(Names.T3() + name + Names.T4() + filename);
            // With a null filename the locator is returned with nothing loaded; load is called
            // with false as its second argument.
            if (filename != null)
                ins.load(filename, false);
            return ins;
        }
        public string filename;

        public double distant = 400;
        public double viewField = 150;
        public bool allowDeletion = true;
        public bool allowReplacedDeletion;
        public int immediateNeighborMatch = 5;

        public float MapCalibThres = 17;
        public float allowRegBias = 0.7f;
        public double MapCalibThresHigh = 25;

        public double mustAcceptThres = 50;
        public float step_error_xy = 5;
        public float step_error_th = 1f;
        public float baseErrorXY = 20;
        public float baseErrorTh = 1f;
        public bool neighborMatch = true;
        public bool allowUpdate = true;

        public double max_error_th = 5;
        public double max_error_xy = 200;

        public double relocalizationDist = 1500;
        public int regionSz = 333;
    }
}
