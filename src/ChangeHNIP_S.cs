/*
 * Runs as a Windows service whose start hands three independent jobs to the thread pool. The jobs
 * fetch and apply an IP setting, a host name and a network-disk configuration, each keyed by this
 * machine's MAC address. Start returns without waiting for them. The jobs share no state and may
 * finish in any order.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

namespace torsavia
{
    /// <summary>
    /// 启动服务，用于管理向后端注册客户机服务.
    /// </summary>
    public class ChangeHNIP_S : ServiceBase
    {
        /// <summary>
        /// 用于处理销毁内部 IDisposable 类型的成员过程.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// 初始化变更服务.
        /// </summary>
        public ChangeHNIP_S()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 当启动服务时运行的代码.
        /// </summary>
        /// <param name="args">服务启动参数.</param>
        protected override void OnStart(string[] args)
        {
            // Queuing rather than calling inline lets OnStart return promptly to the service
            // control manager, however long the backend takes to answer within each job's
            // timeouts.
            ThreadPool.QueueUserWorkItem(new WaitCallback(change_proxy.change_host_ip));
            ThreadPool.QueueUserWorkItem(new WaitCallback(change_proxy.change_host_name));
            ThreadPool.QueueUserWorkItem(new WaitCallback(change_proxy.setting_netdisk_config));
        }

        /// <summary>
        /// 当停止服务时运行的代码.
        /// </summary>
        protected override void OnStop()
        {
        }

        /// <summary>
        /// 清理所有正在使用的资源.
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only a managed dispose releases the container, but the base call runs in both cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "ChangeHNIP";
        }

        #endregion
    }
}
