using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Domino;
using VelleRen.Helpers;
using VelleRen.Models;

namespace VelleRen.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
        /// <summary>
        /// Converts every document of the node's Notes view off the UI thread; a document that does
        /// not convert is skipped, and a view that can't be opened gives an empty list.
        /// </summary>
        protected static Task<List<T>> ReadViewAsync<T>(TreeNode node, Func<NSFUtility, NotesDocument, T> convert) => Task.Run(() =>
        {
            var list = new List<T>();
            try
            {
                var session = new NotesSession();
                session.Initialize("");
                var utility = new NSFUtility(session);
                var view = session.GetDatabase("", node.File, false).GetView(node.EntryIdString);
                for (var doc = view?.GetFirstDocument(); doc != null; doc = view.GetNextDocument(doc))
                {
                    try
                    {
                        list.Add(convert(utility, doc));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return list;
        });
    }
}
