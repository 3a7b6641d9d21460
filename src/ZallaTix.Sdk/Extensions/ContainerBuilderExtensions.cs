/*
 * Wires a ReactiveUI assembly into Autofac. Types whose names end in ViewModel are registered.
 * Each public concrete view whose name matches a view model's name with ViewModel replaced by View
 * is then registered as IViewFor of that view model. Views without a matching view model are left
 * unregistered.
 */
using Autofac;
using ReactiveUI;
using System;
using System.Linq;
using System.Reflection;

namespace ZallaTix.Sdk.Extensions
{
    public static class ContainerBuilderExtensions
    {
        public static void RegisterAssemblyScreens(this ContainerBuilder builder, Assembly assembly)
        {
            // Registers with Autofac every type in the assembly whose name ends in ViewModel.
            var assemblyTypes = builder
                .RegisterAssemblyTypes(assembly)
                .Where(type => type.Name.EndsWith("ViewModel"));

            var viewModels = assembly
                .GetExportedTypes()
                .Where(type => type.Name.EndsWith("ViewModel") && !type.IsAbstract && !type.IsInterface);

            var views = assembly
                .GetExportedTypes()
                .Where(type => type.Name.EndsWith("View") && !type.IsAbstract && !type.IsInterface);

            // The pairing is by name only, so OrderViewModel joins OrderView; a view named
            // differently gets no pair.
            foreach (var viewModelView in viewModels.Join(views,
                vm => vm.Name.Replace("ViewModel", "View"),
                v => v.Name,
                (vm, v) => new { ViewModelType = vm, ViewType = v }))
            {
                // Closes IViewFor over the view model type, so resolving IViewFor<OrderViewModel>
                // yields an OrderView.
                var iViewFor = typeof(IViewFor<>).MakeGenericType(viewModelView.ViewModelType);

                builder
                    .RegisterType(viewModelView.ViewType)
                    .As(iViewFor);
            }
        }
    }
}
