// Stand-in for the cloud client library's asset enums (the library is not in this repository).
// Callers written against several versions of the library name one asset type in several ways
// (ENTITY_..., Folder/SceneFolder/folder, take/TAKE/Clips, ...). Each value is declared first under the
// name its ToString() gives (the asset_type string, upper-cased), right after it come the other names
// callers write for it; the members stay in ascending order of value, which keeps ToString() on the
// first name.
namespace JalvorixTeams.models.assets
{
    public enum RmpAssetType
    {
        ENTITY = 1 << 0,
        Model = ENTITY,
        ENTITY_ACTOR = 1 << 1,
        ENTITY_LIGHT = 1 << 2,
        ENTITY_CAMERA = 1 << 3,
        ENTITY_RETARGETABLE_CHARACTER = 1 << 4,
        ENTITY_RETARGETED_ACTOR = 1 << 5,
        ENTITY_WEAPON = 1 << 6,
        ENTITY_ATTACHMENT = 1 << 7,

        /// <summary>Every entity type: the assets that are root entities of a scene.</summary>
        scene = ENTITY | ENTITY_ACTOR | ENTITY_LIGHT | ENTITY_CAMERA | ENTITY_RETARGETABLE_CHARACTER |
                ENTITY_RETARGETED_ACTOR | ENTITY_WEAPON | ENTITY_ATTACHMENT,

        TAKE = 1 << 8,
        CLIP_ANIMXC = TAKE,
        take = TAKE,
        Clips = TAKE,
        CLIP_ANIMSENSOR = 1 << 9,
        CLIP_ANIMJOINT = 1 << 10,
        CLIPGROUP = 1 << 11,
        clipgroup = CLIPGROUP,
        LayeredClips = CLIPGROUP,
        ACTION_LIVE = 1 << 12,
        live_action = ACTION_LIVE,
        Actions = ACTION_LIVE,
        FOLDER = 1 << 13,
        SCENE_FOLDER = FOLDER,
        SceneFolder = FOLDER,
        Folder = FOLDER,
        folder = FOLDER,
        SCENEASSET = 1 << 14,
        SceneAsset = SCENEASSET,
    }

    public enum RmpAssetSubType
    {
        Source,
        @internal,
    }

    public enum RmpClipSubType
    {
        undefined,
        motionclip,
        Motion = motionclip,
        actorclip,
        characterclip,
        liveactorclip,
    }
}
