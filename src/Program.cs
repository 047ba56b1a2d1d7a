/*
 * Builds the MVC web app, hands its settings to Context and its upload folder to XStorage, then
 * serves static files and controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
var web = builder.Build();
app.Business.Context.Settings = web.Configuration;
Wlniao.XServer.XStorage.UploadPath = web.Configuration["UploadPath"];
web.UseStaticFiles();
web.MapControllers();
web.Run();
