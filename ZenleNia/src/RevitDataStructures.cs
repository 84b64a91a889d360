/*
 * Declares three enums used as classification values: default tag kinds with display text,
 * physical element types, and file types. Only the tag enum carries Description attributes, which
 * System.ComponentModel lets callers read as display strings.
 */
using System.ComponentModel;
using ZenleNia.Properties;


namespace ZenleNia
{
    public enum EnumDefaultTag
    {
        [Description("Material Name")]
        Material,
        [Description("Physical Type")]
        Physical,
        [Description("Revit Family")]
        RevitFamily,
        [Description("Revit Function")]
        RevitFunction
    }

    /// <summary>
    /// Values are explicit and grouped in numeric ranges with gaps. Because the first member is 1,
    /// the default value 0 matches no named member.
    /// </summary>
    public enum PhysicalType
    {
        NotApplicable = 1,
        
        Foundation = 2,
        StructuralFraming = 3,
        Column_Structural = 4,
        Column_NonStructural = 5,
        Wall = 6,
        Floor_Structural = 7,
        Floor_Finish = 8,
        Ceiling = 9,
        Window = 10,
        Door = 11,
        Furniture = 12,
        LightingFixture = 13,
        Mechanical = 14,
        Electrical = 15,
        PlumbingFixture = 16,
        Roof = 17,
        Rebar = 18,
        
        Stairs = 100,
        Railings = 101,

        CurtainWall_Panel = 200,
        CurtainWall_Mullion = 201,


        Ducting = 300,
        Piping = 400,
        Sprinkler = 401,

        Planting = 800,

        Mass = 998,            
        UNKNOWN = 999,
        Group_Level = 1000,
        Group_Room = 1001,
        Topography = 1002,
        Specialty_Equipment = 1003,

        ClashVisualization = 2000,

        Locator = 2001,

        RoomVolume = 3000,
        ZoneVolume = 3001
        
    };

    /// <summary>
    /// Numbered from 0, so the default value is RTE.
    /// </summary>
    public enum RevitFileType
    {
        RTE = 0,
        RVT = 1,
        RFA = 2,
        RFT = 3,
    }
}
