/*
 * On each tick (the base is given 30 minutes), asks the SailPlay user service for the tags of the
 * Visible and Manual categories, passing true as the second argument, and logs each category's tag
 * values by category name. Nothing is stored in the worker itself.
 */
using Awesome.Worker.Base;
using Plugin.Sdk.Attributes;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Serilog;
using System;
using System.Linq;

namespace Plugin.App.Workers
{
    [Precreation]
    public class TagsWorker : BaseWorker
    {
        private readonly ISailPlayUserService _sailPlayUserService;

        public TagsWorker(
            ISailPlayUserService sailPlayUserService,
            ILogger logger)
            : base(nameof(TagsWorker),
                  TimeSpan.FromMinutes(30),
                  false,
                  logger)
        {
            _sailPlayUserService = sailPlayUserService;
            Start();
        }

        /// <summary> Обработчик события, сигнал воркеру о начале выполнения работы </summary>
        public override void Elapsed()
        {
            var tagCategories = new[] { TagCategoryName.Visible, TagCategoryName.Manual };

            foreach (var tagCategory in tagCategories)
            {
                var tags = _sailPlayUserService.GetCategoryTags(tagCategory, true);
                // A null tag list yields a null array, which is logged as is.
                var tagNames = tags?.Select(x => x.TagValue).ToArray();

                Logger.Information("Updated list of category {CategoryName} tags: {Tags}", Enum.GetName(typeof(TagCategoryName), tagCategory), tagNames);
            }
        }
    }
}
