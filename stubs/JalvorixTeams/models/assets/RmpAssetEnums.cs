// Stand-in for the cloud client library's asset enums (the library is not in this repository).
// Callers written against several versions of the library name one asset type in several ways
// (ENTITY_..., Folder/SceneFolder/folder, take/TAKE/Clips, ...): the first name of each value is the
// one ToString() gives (and so the asset_type string), the later ones are the other names callers write.
namespace JalvorixTeams.models.assets
{
    public enum RmpAssetType
    {
        ENTITY = 1 << 0,
        ENTITY_ACTOR = 1 << 1,
        ENTITY_LIGHT = 1 << 2,
        ENTITY_CAMERA = 1 << 3,
        ENTITY_RETARGETABLE_CHARACTER = 1 << 4,
        ENTITY_RETARGETED_ACTOR = 1 << 5,
        ENTITY_WEAPON = 1 << 6,
        ENTITY_ATTACHMENT = 1 << 7,
        TAKE = 1 << 8,
        CLIP_ANIMSENSOR = 1 << 9,
        CLIP_ANIMJOINT = 1 << 10,
        CLIPGROUP = 1 << 11,
        ACTION_LIVE = 1 << 12,
        FOLDER = 1 << 13,
        SCENEASSET = 1 << 14,

        /// <summary>Every entity type: the assets that are root entities of a scene.</summary>
        scene = ENTITY | ENTITY_ACTOR | ENTITY_LIGHT | ENTITY_CAMERA | ENTITY_RETARGETABLE_CHARACTER |
                ENTITY_RETARGETED_ACTOR | ENTITY_WEAPON | ENTITY_ATTACHMENT,

        Model = ENTITY,
        CLIP_ANIMXC = TAKE,
        take = TAKE,
        Clips = TAKE,
        clipgroup = CLIPGROUP,
        LayeredClips = CLIPGROUP,
        live_action = ACTION_LIVE,
        Actions = ACTION_LIVE,
        SCENE_FOLDER = FOLDER,
        SceneFolder = FOLDER,
        Folder = FOLDER,
        folder = FOLDER,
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
        actorclip,
        characterclip,
        liveactorclip,

        Motion = motionclip,
    }
}
