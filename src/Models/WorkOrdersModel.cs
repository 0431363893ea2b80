using System;

namespace SyneZo.ConnServices.Models
{
    /// <summary>
    /// One production work order held as plain properties. No setter checks anything, so the counts
    /// may be fractional, negative or out of step with each other; good plus scrap above the
    /// planned count is not rejected here.
    /// </summary>
    public class WorkOrdersModel
    {
        public int Order { get; set; }

        public bool Select { get; set; }

        public string EntryId { get; set; }

        public string PlanNo { get; set; }
        
        /// <summary>
        /// 计划产品图号
        /// </summary>
        public string PlanMaterialNo { get; set; }

        /// <summary>
        /// 计划产品名称
        /// </summary>
        public string PlanMaterialDes { get; set; }

        /// <summary>
        /// 计划产品型号
        /// </summary>
        public string PlanModel { get; set; }

        public string EntryNo { get; set; }
        
        public string EntryDes { get; set; }

        /// <summary>
        /// 工单号
        /// </summary>
        public string OrderNo { get; set; }

        /// <summary>
        /// 物料图号
        /// </summary>
        public string MaterialNo { get; set; }


        /// <summary>
        /// Status is a raw integer with no range check.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 车间编号
        /// </summary>
        public string AreaCode { get; set; }

        /// <summary>
        /// Planned times are nullable, so null means no time was given; check HasValue before
        /// comparing or subtracting.
        /// </summary>
        public DateTime? EstimatedStartDt { get; set; }

        public DateTime? EstimatedEndDt { get; set; }

        /// <summary>
        /// Actual times are nullable separately from the planned ones, so either pair may be null
        /// while the other is set.
        /// </summary>
        public DateTime? ActualStartDt { get; set; }

        public DateTime? ActualEndDt { get; set; }

        /// <summary>
        /// 计划数量
        /// </summary>
        public decimal PlanCount { get; set; }

        /// <summary>
        /// 合格数量
        /// </summary>
        public decimal QualifiedCount { get; set; }

        /// <summary>
        /// 报废数量
        /// </summary>
        public decimal ScrapCount { get; set; }

        /// <summary>
        /// 减免数量
        /// </summary>
        public decimal SubtractCount { get; set; }

        /// <summary>
        /// 批序数量
        /// </summary>
        public decimal BatchChargeCount { get; set; }

        /// <summary>
        /// 工序ID
        /// </summary>
        public string PpsProcessWorkCode { get; set; }

        /// <summary>
        /// 工序描述
        /// </summary>
        public string PpsProcessWorkDes { get; set; }

        /// <summary>
        /// 班组ID
        /// </summary>
        public string WorkSplaceName { get; set; }

        /// <summary>
        /// 是否显示开工线
        /// （1）工序数=派工数=已报工数：开工线也不显示；
        /// （2）工序数=派工数，已报工数＜派工数 ：开工线进行显示；
        /// （3） 工序数＞派工数：开工线始终显示；
        /// </summary>
        public bool IsShowReportChg { get; set; }
        
        /// <summary>
        /// 工序序号
        /// </summary>
        public int ProcessWorkEntryTag { get; set; }
    }
}
