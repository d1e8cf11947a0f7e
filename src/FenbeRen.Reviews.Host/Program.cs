/*
 * Hosts the reviews module on SQLite. It registers the database, users, sign-in, reviews core and
 * controllers, creates the schema at startup, and then adds static files, authentication,
 * authorization and controllers to the pipeline.
 */
using Microsoft.EntityFrameworkCore;
using FenbeRen.One;
using FenbeRen.Reviews.Core;
using FenbeRen.Reviews.WebApi;
using FenbeRen.Zero.DAL;
using SignIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddZeroDbContext(o => o.UseSqlite(builder.Configuration.GetConnectionString("Reviews")));
builder.Services.AddOne();
builder.Services.AddSignInStandIn();
builder.Services.AddReviewsCore();
// The controllers' optional filters are plain strings: they must not be taken as required.
builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddNewtonsoftJson().AddReviewsWebApi();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables only for a new database; an existing database is left as it
    // is.
    scope.ServiceProvider.GetRequiredService<ZeroDbContext>().Database.EnsureCreated();
}
app.UseReviewsMfeStatics();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
