namespace RalmeRen.Networking;

/// <summary>
/// Wire id of every packet, written first in each payload by <see cref="PacketRegistry"/>.
/// Values are explicit and part of the protocol: never renumber a member, only add new ones.
/// </summary>
public enum PacketId : ushort
{
    // Connection
    Ping = 1,
    Pong = 2,
    Disconnect = 3,

    // Login
    LoginRequest = 10,
    LoginResponse = 11,

    // Chat
    ChatMessage = 20,
    PlayerChat = 21,

    // Players
    PlayerAdd = 30,
    PlayerProps = 31,
    PlayerPropsChanged = 32,
    PlayerEnterLevel = 33,
    PlayerRemove = 34,
    PlayerWarp = 35,
    PlayerMoved = 36,
    PlayerMove = 37,
    PlayerAttr = 38,
    PlayerAttrs = 39,

    // Projectiles
    ProjectileAdd = 50,
    ProjectileStop = 51,

    // Flags
    PlayerFlag = 60,
    ServerFlag = 61,
    FlagSnapshot = 62,
    SetPlayerFlag = 63,

    // Levels, gmaps and map edits
    LevelRequest = 70,
    LevelData = 71,
    LevelUpToDate = 72,
    LevelNotFound = 73,
    LevelReload = 74,
    LinkTouch = 75,
    GmapRequest = 76,
    GmapData = 77,
    PaintTile = 78,
    PaintTileType = 79,
    LevelLinks = 80,
    UpdateLevel = 81,

    // NPCs
    NpcAdd = 90,
    NpcAttr = 91,
    NpcPropsChanged = 92,
    NpcTriggerAction = 93,
    NpcRemove = 94,
    NpcTriggerClient = 95,
    NpcMove = 96,
    NpcMoveStop = 97,

    // Scripts and weapons
    TriggerServer = 110,
    TriggerClient = 111,
    WeaponList = 112,
    WeaponRequest = 113,
    WeaponScript = 114,
    WeaponNotFound = 115,
    WeaponAdd = 116,
    WeaponRemove = 117,

    // Script classes
    ClassList = 130,
    ClassRequest = 131,
    ClassScript = 132,
    ClassNotFound = 133,
    ClassJoin = 134,
    ClassLeave = 135,

    // Asset downloads
    AssetRequest = 150,
    AssetUpToDate = 151,
    AssetNotFound = 152,
    AssetBegin = 153,
    AssetChunk = 154,
    AssetComplete = 155,
    DefaultAssetManifest = 156,

    // Collections
    CollectionSnapshot = 170,
    CollectionDelta = 171,
    CollectionDrop = 172,
    CollectionHave = 173,
    CollectionUpToDate = 174,
    CollectionQuery = 175,
    CollectionFetch = 176,
    CollectionFetchResult = 177,
    CollectionCacheHave = 178,
    CollectionQueryResult = 179,

    // Remote control: player attributes and account rights
    RcPlayerAttrsGet = 200,
    RcPlayerAttrsData = 201,
    RcPlayerAttrsSet = 202,
    RcAccountRightsGet = 203,
    RcAccountRightsData = 204,
    RcAccountRightsSet = 205,

    // Remote control: plugin windows
    RcPluginList = 210,
    RcPluginOpen = 211,
    RcPluginClose = 212,
    RcPluginUi = 213,
    RcPluginEvent = 214,
    RcPluginAssetGet = 215,
    RcPluginAsset = 216,

    // Remote control: collections
    RcCollectionsGet = 220,
    RcCollectionsData = 221,
    RcCollectionCreate = 222,
    RcCollectionDelete = 223,
    RcCollectionScopesGet = 224,
    RcCollectionScopesData = 225,
    RcCollectionRecordPut = 226,
    RcCollectionSetReadOnly = 227,
    RcCollectionSetSchema = 228,
    RcCollectionRecordsGet = 229,
    RcCollectionRecordsData = 230,

    // Remote control: chat, log and players
    RcChat = 240,
    RcCommand = 241,
    RcLog = 242,
    RcPlayerList = 243,
    RcPlayerUpdate = 244,
    RcPlayerAdmin = 245,

    // Remote control: files
    RcFileList = 250,
    RcFileListResponse = 251,
    RcFileGet = 252,
    RcFileBegin = 253,
    RcFileChunk = 254,
    RcFileComplete = 255,
    RcFilePutBegin = 256,
    RcFileOpResult = 257,
    RcFileDelete = 258,
    RcFileRename = 259,

    // Remote control: server options, folders and scripts
    RcServerOptionsGet = 270,
    RcServerOptionsData = 271,
    RcServerOptionsSet = 272,
    RcFolderConfigGet = 273,
    RcFolderConfigData = 274,
    RcFolderConfigSet = 275,
    RcFolderRoots = 276,
    RcScriptReload = 277,
    RcScriptReloadResult = 278,

    // Remote control: SQL
    RcSqlDbListGet = 290,
    RcSqlDbList = 291,
    RcSqlSchemaGet = 292,
    RcSqlSchemaData = 293,
    RcSqlExec = 294,
    RcSqlResult = 295,
    RcSqlDbCreate = 296,
    RcSqlDbDelete = 297,
}
