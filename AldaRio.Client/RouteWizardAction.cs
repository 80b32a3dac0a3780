/*
 * Three actions for the route wizard: Create, Edit and Delete.
 */
using System.Windows;
using System.Windows.Controls;
using AldaRio.Shared;

namespace AldaRio.Client;

public enum RouteWizardAction
{
    Create,
    Edit,
    Delete,
}
