/*
 * Wraps one material id in a struct, so its default value equality compares keys by that id.
 */
namespace Kingdee.K3.MFG.PLN.App.ReportPlugIn.SupplyDemand
{
    /// <summary>
    /// 物料分组键：按物料内码相等分组
    /// </summary>
    public struct key<T>
    {
        public T materialId;

        public key(T materialId)
        {
            this.materialId = materialId;
        }
    }
}
