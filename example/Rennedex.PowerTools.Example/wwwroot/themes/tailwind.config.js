module.exports = {
  theme: {
    extend: {
      colors: {
        primary: '#7c3aed',
        secondary: '#64748b',
        success: '#16a34a',
        danger: '#dc2626',
        text: '#1e1b4b',
        background: '#faf5ff',
      },
    },
  },
};
