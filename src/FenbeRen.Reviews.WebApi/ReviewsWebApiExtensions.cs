/*
 * Wires the reviews web API into a host. One method registers a model configuration for
 * FuncResource and adds this assembly's controllers to MVC. The other serves static files embedded
 * in the same assembly under a fixed path prefix.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using FenbeRen.One.WebApi.Utils;
using FenbeRen.Reviews.WebApi.Controllers;
using FenbeRen.Zero.DAL;

using FenbeRen.One.FuncResources;
using FenbeRen.Reviews.WebApi.Auths;

namespace FenbeRen.Reviews.WebApi
{
    public static class ReviewsWebApiExtensions
    {

        public static IMvcBuilder AddReviewsWebApi(this IMvcBuilder mvcBuilder){
            // Registers ReviewsFunResourceEntityTypeConfiguration to run during model creation for
            // the FuncResource entity.
            mvcBuilder.Services.AddDbContextOnModelCreating<FuncResource, ReviewsFunResourceEntityTypeConfiguration>();
            mvcBuilder.AddApplicationPart(typeof(ReviewDefinitionsController).Assembly);
            return mvcBuilder;
        }


        public static IApplicationBuilder UseReviewsMfeStatics(this IApplicationBuilder appBuilder){
            appBuilder.ServeStaticFilesFromAssembly("/mfe.fenberen.reviews", typeof(ReviewDefinitionsController).Assembly);
            return appBuilder;
        }


    }
}
