/*
 * Picks a model index for a proto: the first built entity of that proto with a positive index
 * wins, then the item proto's ModelIndex, or 0 when the item is unknown.
 */
namespace DSP.ShieldPlanner.Placement;

public static class ShieldModels
{
    // 取现有同类实体的 modelIndex，没有则用物品原型的
    public static short GetModelIndex(PlanetFactory factory, int protoId)
    {
        EntityData[] entityPool = factory.entityPool;
        for (int i = 1; i < factory.entityCursor; i++)
        {
            var e = entityPool[i];
            if (e.protoId == protoId && e.modelIndex > 0)
            {
                return e.modelIndex;
            }
        }
        ItemProto item = LDB.items.Select(protoId);
        return item == null ? (short)0 : (short)item.ModelIndex;
    }
}
