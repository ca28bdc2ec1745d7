/*
 * Builds the fixed list of actions the logging service offers. There are two, a search field
 * expression test and a reindex of message types, and each is a POST with one hidden field that
 * carries its payload. Every call creates new Action and Field objects, so callers can change the
 * returned list without affecting each other.
 */
using System;
using System.Collections.Generic;

using IBSS.Libraries.Models.Generic.Mustache.Actions;
using IBSS.Libraries.Common.Extensions;

using Action = IBSS.Libraries.Models.Generic.Mustache.Actions.Action;

namespace Gallerel.Service.LoggingService.Helpers
{
    public class ActionsHelper
    {
        public static List<Action> GetActions()
        {
            var listOfActions = new List<Action>();

            // The ActionId is a literal parsed on each call, so this action keeps the same id
            // every time it is built.
            var searchFieldExpressionTestAction = new Action()
            {
                ActionId = Guid.Parse("3ec29828-d00d-422d-87cf-42f2cfe21b2e"),
                Name = "SearchFieldExpressionTest",
                DisplayName = "Search Field Expression Test",
                Description = "Test a search field expression and returns the values if any matches",
                Method = "POST",
                Fields = new List<IBSS.Libraries.Models.Generic.Mustache.Fields.Field>()
                {
                    new IBSS.Libraries.Models.Generic.Mustache.Fields.Field()
                    {
                        // The request payload is expected under this field name.
                        Name = "expressionTest",
                        FieldType = IBSS.Libraries.Models.Generic.Mustache.Fields.FieldType.Hidden,
                        Description = "expressionTest should be an SearchFieldExpressionTest object"
                    }
                }
            };

            listOfActions.Add(searchFieldExpressionTestAction);

            var reindexAction = new Action()
            {
                ActionId = Guid.Parse("c8a37006-fbd3-4f48-a1ff-58ffe34a7987"),
                Name = "Reindex",
                DisplayName = "Reindex Message Types",
                Description = "Reindexes Message Types",
                Method = "POST",
                Fields = new List<IBSS.Libraries.Models.Generic.Mustache.Fields.Field>()
                {
                    new IBSS.Libraries.Models.Generic.Mustache.Fields.Field()
                    {
                        // The list of message types to reindex is expected under this field name.
                        Name = "messageTypes",
                        FieldType = IBSS.Libraries.Models.Generic.Mustache.Fields.FieldType.Hidden,
                        Description = "messageTypes should be an list of IBSS.Libraries.Model.Config.MessageType objects"
                    }
                }
            };

            listOfActions.Add(reindexAction);


            // The order is fixed: the expression test comes first, then reindex.
            return listOfActions;
        }

    }
}
