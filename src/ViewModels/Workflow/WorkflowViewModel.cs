/*
 * Wraps a workflow as a list of step view models, one for each step and its control. It keeps
 * their current-step flags in line with the workflow's CurrentStepChanged event; disposing removes
 * that handler and disposes the steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.ViewModels.Workflow
{
    public class WorkflowViewModel : ViewModelBase
    {
        private readonly IWorkflow workflow;

        public IReadOnlyList<WorkflowStepViewModel> Steps { get; }

        /// <summary>
        /// False when there are no steps.
        /// </summary>
        public bool OnLastStep => Steps.Count > 0 && Steps[Steps.Count - 1].IsCurrentStep;

        public WorkflowViewModel(IWorkflow workflow, IEnumerable<Control> stepControls)
        {
            this.workflow = workflow;
            // Zip stops at the shorter sequence, so a step without a control, or a control without
            // a step, gets no view model.
            Steps = workflow.Steps.Zip(stepControls, (step, control) => new WorkflowStepViewModel(step, control)).ToList();
            workflow.CurrentStepChanged += Workflow_CurrentStepChanged;
            MarkCurrentStep();
        }

        protected virtual void UpdateCanMoveNextPrevious()
        {
            OnPropertyChanged(nameof(OnLastStep));
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                workflow.CurrentStepChanged -= Workflow_CurrentStepChanged;
                foreach (WorkflowStepViewModel step in Steps)
                {
                    step.Dispose();
                }
            }

            base.OnDispose(disposing);
        }

        private void Workflow_CurrentStepChanged(object sender, EventArgs e)
        {
            MarkCurrentStep();
            // The flags are set first, so listeners of OnLastStep read the new current step.
            UpdateCanMoveNextPrevious();
        }

        private void MarkCurrentStep()
        {
            foreach (WorkflowStepViewModel step in Steps)
            {
                step.IsCurrentStep = step.Step == workflow.CurrentStep;
            }
        }
    }
}
