/*
 * Declares one Update method that takes three doubles named width, height and offset.
 */
using Rhino;
using Rhino.Commands;

namespace SmartWallPlugin
{
    /// <summary>
    /// 抽象接口：只负责声明“我是个能吃鼠标的拖拽”
    /// </summary>
    public interface IWallJig
    {
        void Update(double w, double h, double offset);
    }
}
