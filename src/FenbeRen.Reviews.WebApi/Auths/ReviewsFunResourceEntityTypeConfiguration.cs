/*
 * Provides seed rows for FuncResource, which are written when the schema is created.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using FenbeRen.One.FuncResources;

namespace FenbeRen.Reviews.WebApi.Auths;

/// <summary>The function resources of the reviews module.</summary>
public class ReviewsFunResourceEntityTypeConfiguration : IEntityTypeConfiguration<FuncResource>
{
    /// <summary>
    /// The ids are fixed, so these rows are identified by key across model builds.
    /// </summary>
    public void Configure(EntityTypeBuilder<FuncResource> builder) => builder.HasData(
        new FuncResource { Id = "reviews.definitions", Name = "审批流定义" },
        new FuncResource { Id = "reviews.instances", Name = "审批流实例" },
        new FuncResource { Id = "reviews.selections", Name = "审批流选定" });
}
